/*
 * One chosen video: a watch URL for an embedded video, or a handle to a stored video file, and
 * the video's title when the source told it.
 */
namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>A video chosen by an <see cref="IVideoProvider"/>.</summary>
/// <param name="Url">The watch URL, for feed and link videos.</param>
/// <param name="ContentHandle">The stored file, for a sample video; empty otherwise.</param>
/// <param name="Title">The video's title, when known.</param>
public sealed record ResolvedVideo(string? Url, ContentHandle ContentHandle = default, string? Title = null);
