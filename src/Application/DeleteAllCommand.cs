/*
 * Deletes the seeded content of one definition, or of every definition when the id is null.
 */
using RenleTra.MicroMediator.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Application;

public sealed record DeleteAllCommand(string? DefinitionId) : IRequest<OperationCompleted>;

internal sealed class DeleteAllCommandHandler(ISeedOrchestrator orchestrator)
    : IRequestHandler<DeleteAllCommand, OperationCompleted>
{
    public async ValueTask<OperationCompleted> HandleAsync(DeleteAllCommand request, CancellationToken ct)
    {
        if (request.DefinitionId is null)
            await orchestrator.DeleteAllAsync(ct).ConfigureAwait(false);
        else
            await orchestrator.DeleteAllAsync(request.DefinitionId, ct).ConfigureAwait(false);

        return new OperationCompleted();
    }
}
