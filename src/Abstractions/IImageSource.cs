/*
 * Where the bytes of a seeded image come from: a request names the size and, optionally, the
 * kind of image, and the answer is the encoded file with its extension.
 */
namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>Supplies the bytes of images to store.</summary>
public interface IImageSource
{
    /// <summary>An encoded image for the request, or null when there is none.</summary>
    Task<SourceImage?> GetImageAsync(ImageRequest request, CancellationToken ct = default);
}
