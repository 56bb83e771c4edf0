/*
 * Lists the ids of the definitions whose content has changed since they were seeded.
 */
using RenleTra.MicroMediator.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Application;

public sealed record GetChangedDefinitionsQuery : IRequest<IReadOnlyList<string>>;

internal sealed class GetChangedDefinitionsQueryHandler(ISeedOrchestrator orchestrator)
    : IRequestHandler<GetChangedDefinitionsQuery, IReadOnlyList<string>>
{
    public ValueTask<IReadOnlyList<string>> HandleAsync(GetChangedDefinitionsQuery request, CancellationToken ct)
        => new(orchestrator.GetChangedDefinitionsAsync(ct));
}
