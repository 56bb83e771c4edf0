/*
 * An encoded image file as an image source returns it.
 */
namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>The encoded file and its extension with the dot, e.g. ".png".</summary>
public sealed record SourceImage(byte[] Bytes, string Extension);
