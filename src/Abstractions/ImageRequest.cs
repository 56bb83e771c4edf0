/*
 * The size and kind of one image asked of an image source.
 */
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>An image of <paramref name="Width"/> by <paramref name="Height"/> pixels; a null provider means the source's default.</summary>
public sealed record ImageRequest(int Width, int Height, ImageProvider? Provider = null);
