/*
 * Seeds one definition, or every definition when the id is null, and then tells every registered
 * ISeedCompletedHandler, in registration order.
 */
using RenleTra.MicroMediator.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Application;

public sealed record SeedCommand(string? DefinitionId) : IRequest<OperationCompleted>;

internal sealed class SeedCommandHandler(
    ISeedOrchestrator orchestrator,
    IEnumerable<ISeedCompletedHandler> completedHandlers)
    : IRequestHandler<SeedCommand, OperationCompleted>
{
    public async ValueTask<OperationCompleted> HandleAsync(SeedCommand request, CancellationToken ct)
    {
        if (request.DefinitionId is null)
            await orchestrator.SeedAsync(ct).ConfigureAwait(false);
        else
            await orchestrator.SeedAsync(request.DefinitionId, ct).ConfigureAwait(false);

        foreach (var handler in completedHandlers)
            await handler.OnSeedCompletedAsync(request.DefinitionId, ct).ConfigureAwait(false);

        return new OperationCompleted();
    }
}
