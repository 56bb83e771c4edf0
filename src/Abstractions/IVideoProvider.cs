/*
 * Chooses a real video for a seeded video property from the source a definition names.
 */
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>Resolves a <see cref="VideoSource"/> to one video.</summary>
public interface IVideoProvider
{
    /// <summary>The chosen video, or null when none could be had.</summary>
    Task<ResolvedVideo?> ResolveAsync(VideoSource source, CancellationToken ct = default);
}
