/*
 * Deletes and seeds again one definition, or every definition when the id is null. The run ends in
 * a seed, so every registered ISeedCompletedHandler is told afterwards, as after SeedCommand.
 */
using RenleTra.MicroMediator.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Application;

public sealed record ReseedCommand(string? DefinitionId) : IRequest<OperationCompleted>;

internal sealed class ReseedCommandHandler(
    ISeedOrchestrator orchestrator,
    IEnumerable<ISeedCompletedHandler> completedHandlers)
    : IRequestHandler<ReseedCommand, OperationCompleted>
{
    public async ValueTask<OperationCompleted> HandleAsync(ReseedCommand request, CancellationToken ct)
    {
        if (request.DefinitionId is null)
            await orchestrator.ReseedAsync(ct).ConfigureAwait(false);
        else
            await orchestrator.ReseedAsync(request.DefinitionId, ct).ConfigureAwait(false);

        foreach (var handler in completedHandlers)
            await handler.OnSeedCompletedAsync(request.DefinitionId, ct).ConfigureAwait(false);

        return new OperationCompleted();
    }
}
