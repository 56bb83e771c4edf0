/*
 * Describes one element placed in a column: the content type to create, plus optional per-instance
 * configuration, image, video and display settings.
 */
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Definitions;

public sealed class ElementDefinition(
    Type type,
    string? name = null,
    Action<object, int>? configure = null,
    IReadOnlyDictionary<string, (int Width, int Height)>? imageSizes = null,
    string? displayTemplateKey = null,
    IReadOnlyDictionary<string, string>? displaySettings = null,
    IReadOnlyDictionary<string, VideoSource>? videos = null,
    string? instance = null,
    IReadOnlyDictionary<string, ImageProvider>? imageProviders = null)
{
    /// <summary>
    /// Type is the only required argument, and a null value throws when the definition is
    /// constructed.
    /// </summary>
    public Type Type { get; } = type ?? throw new ArgumentNullException(nameof(type));
    public string? Name { get; } = name;
    public Action<object, int>? Configure { get; } = configure;
    public IReadOnlyDictionary<string, (int Width, int Height)>? ImageSizes { get; } = imageSizes;

    /// Per-property image source, merged from <see cref="ImageSizes"/> and the explicit
    /// <c>imageProviders</c> entries.
    public IReadOnlyDictionary<string, ImageProvider>? ImageProviders { get; } =
        ImageSet.Merge(imageSizes, imageProviders);

    public string? DisplayTemplateKey { get; } = displayTemplateKey;
    public IReadOnlyDictionary<string, string>? DisplaySettings { get; } = displaySettings;
    /// <summary>
    /// Videos is never null because a missing map becomes an empty dictionary, whereas ImageSizes
    /// and DisplaySettings stay null when they are omitted.
    /// </summary>
    public IReadOnlyDictionary<string, VideoSource> Videos { get; } = videos ?? new Dictionary<string, VideoSource>();
    /// <summary>
    /// The property is declared non-nullable because the value goes through
    /// DefinitionInstance.Normalise, even though the argument may be null.
    /// </summary>
    public string Instance { get; } = DefinitionInstance.Normalise(instance);
}
