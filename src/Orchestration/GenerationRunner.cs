/*
 * Decides how many generation jobs may run together and runs a batch of jobs under that cap. The
 * provider's own description sets the cap: only a provider that implements IDescribesProvider and
 * reports itself as AI gets the configured maximum.
 */
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

/// <summary>
/// Caps per-node generation concurrency: up to <see cref="ContentSeederOptions.MaxParallelGeneration"/>
/// generations run at once when the provider describes itself as an AI provider via
/// <see cref="IDescribesProvider"/>; any other provider runs strictly one at a time.
/// </summary>
internal sealed class GenerationRunner
{
    private readonly IContentGenerationProvider _contentGenerationProvider;
    private readonly ContentSeederOptions _options;

    public GenerationRunner(IContentGenerationProvider contentGenerationProvider, ContentSeederOptions options)
    {
        _contentGenerationProvider = contentGenerationProvider;
        _options = options;
    }

    /// <summary>The worker cap for this run: the configured maximum for AI providers, otherwise 1.</summary>
    internal int Parallelism
    {
        get
        {
            // Describe() is called on every read of this property, so the cap follows whatever the
            // provider reports at that moment.
            if (_contentGenerationProvider is not IDescribesProvider describes || !describes.Describe().IsAi)
            {
                return 1;
            }
            // Clamping keeps MaxDegreeOfParallelism valid: a configured 0 would make
            // ParallelOptions throw and -1 would mean unlimited, so any value below 1 becomes 1,
            // while 4 stays 4.
            return Math.Max(1, _options.MaxParallelGeneration);
        }
    }

    /// <summary>
    /// Runs each work item to completion with at most <see cref="Parallelism"/> in flight
    /// (<see cref="Parallel.ForEachAsync{T}(IEnumerable{T}, ParallelOptions, Func{T, CancellationToken, ValueTask})"/>);
    /// order of completion is undefined.
    /// </summary>
    internal Task RunAsync(
        IEnumerable<Func<CancellationToken, Task>> work,
        CancellationToken ct) =>
        Parallel.ForEachAsync(
            work,
            new ParallelOptions { MaxDegreeOfParallelism = Parallelism, CancellationToken = ct },
            async (job, token) => await job(token).ConfigureAwait(false));
}
