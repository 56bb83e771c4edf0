/*
 * Lists the ids of the registered seed definitions.
 */
using RenleTra.MicroMediator.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Application;

/// <summary>
/// Carries no data; the handler answers from the orchestrator alone.
/// </summary>
public sealed record GetDefinitionIdsQuery : IRequest<IReadOnlyList<string>>;

internal sealed class GetDefinitionIdsQueryHandler(ISeedOrchestrator orchestrator)
    : IRequestHandler<GetDefinitionIdsQuery, IReadOnlyList<string>>
{
    /// <summary>
    /// Completes at once: the ValueTask wraps the ids the orchestrator already holds, in
    /// registration order, with nothing awaited and the token unused.
    /// </summary>
    public ValueTask<IReadOnlyList<string>> HandleAsync(GetDefinitionIdsQuery request, CancellationToken ct)
        => new(orchestrator.DefinitionIds);
}
