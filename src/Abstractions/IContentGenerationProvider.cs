/*
 * The source of generated content. The seeders hand it a new page, block or element together
 * with the properties to fill, the language, and the image sizes (and image providers) per
 * property name; the provider fills those properties in place.
 */
using System.Reflection;
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>Fills the properties of a content item with generated values.</summary>
public interface IContentGenerationProvider
{
    /// <summary>
    /// Fills <paramref name="properties"/> of <paramref name="content"/> for <paramref name="language"/>.
    /// A property named in <paramref name="imageSizes"/> gets a new image of that size.
    /// </summary>
    Task PopulateAsync(
        object content,
        IReadOnlyList<PropertyInfo> properties,
        string language,
        Type contentType,
        IReadOnlyDictionary<string, (int Width, int Height)>? imageSizes,
        CancellationToken ct = default);

    /// <summary>
    /// As <see cref="PopulateAsync"/>, with the image provider to use per image property. A
    /// provider that does not draw its own images may leave this to the default, which ignores
    /// the image providers.
    /// </summary>
    Task PopulateWithImageProvidersAsync(
        object content,
        IReadOnlyList<PropertyInfo> properties,
        string language,
        Type contentType,
        IReadOnlyDictionary<string, (int Width, int Height)>? imageSizes,
        IReadOnlyDictionary<string, ImageProvider>? imageProviders,
        CancellationToken ct = default)
        => PopulateAsync(content, properties, language, contentType, imageSizes, ct);
}
