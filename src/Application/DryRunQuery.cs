/*
 * Previews what a seed would create for one definition, or for every definition when the id is
 * null, without writing content.
 */
using RenleTra.MicroMediator.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Definitions;

namespace RenleTra.Optimizely.ContentSeeder.Application;

public sealed record DryRunQuery(string? DefinitionId) : IRequest<DryRunResult>;

internal sealed class DryRunQueryHandler(ISeedOrchestrator orchestrator)
    : IRequestHandler<DryRunQuery, DryRunResult>
{
    public ValueTask<DryRunResult> HandleAsync(DryRunQuery request, CancellationToken ct)
        => new(request.DefinitionId is null
            ? orchestrator.DryRunAsync(ct)
            : orchestrator.DryRunAsync(request.DefinitionId, ct));
}
