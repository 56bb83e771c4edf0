/*
 * Stores seeded images as CMS media and removes them again when a definition is deleted.
 */
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>Creates stored image assets for image properties.</summary>
public interface IImageContentFactory
{
    /// <summary>Stores a new image of the size with the default image provider.</summary>
    /// <returns>The stored image, or <see cref="ContentHandle.Empty"/> when none could be stored.</returns>
    Task<ContentHandle> CreateImageAsync(int width, int height, CancellationToken ct = default);

    /// <summary>Stores a new image of the size, drawn by <paramref name="provider"/> (null: the default).</summary>
    /// <returns>The stored image, or <see cref="ContentHandle.Empty"/> when none could be stored.</returns>
    Task<ContentHandle> CreateImageAsync(int width, int height, ImageProvider? provider, CancellationToken ct = default);

    /// <summary>Deletes the images seeded for a definition.</summary>
    Task DeleteSeededImagesAsync(string seedDefinitionId, CancellationToken ct = default);
}
