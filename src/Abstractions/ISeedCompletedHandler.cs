/*
 * A hook the host registers through AddSeedCompletedHandler to hear when a seed has finished.
 */
namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// Told after a seed finishes; the id is null when every definition was seeded.
public interface ISeedCompletedHandler
{
    Task OnSeedCompletedAsync(string? definitionId, CancellationToken ct);
}
