/*
 * A shared block created once per definition and placed by Id in the content areas of pages.
 */
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Definitions;

public sealed class BlockDefinition(
    string id,
    Type type,
    Action<object, int>? configure = null,
    IReadOnlyDictionary<string, (int Width, int Height)>? imageSizes = null,
    IReadOnlyDictionary<string, VideoSource>? videos = null,
    string? instance = null,
    IReadOnlyDictionary<string, ImageProvider>? imageProviders = null)
{
    /// <summary>
    /// Null, empty or whitespace ids throw at construction.
    /// </summary>
    public string Id { get; } = string.IsNullOrWhiteSpace(id) ? throw new ArgumentException("A block needs an id.", nameof(id)) : id;
    /// <summary>
    /// A null type throws too.
    /// </summary>
    public Type Type { get; } = type ?? throw new ArgumentNullException(nameof(type));
    public Action<object, int>? Configure { get; } = configure;
    public IReadOnlyDictionary<string, (int Width, int Height)>? ImageSizes { get; } = imageSizes;
    /// <summary>
    /// Built from both the sizes and the providers through ImageSet.Merge, not stored as passed.
    /// </summary>
    public IReadOnlyDictionary<string, ImageProvider>? ImageProviders { get; } = ImageSet.Merge(imageSizes, imageProviders);
    /// <summary>
    /// A missing video map becomes an empty dictionary, so this is never null.
    /// </summary>
    public IReadOnlyDictionary<string, VideoSource> Videos { get; } = videos ?? new Dictionary<string, VideoSource>();
    /// <summary>
    /// Trimmed, and null when blank, so " hero " and "hero" name the same rule set.
    /// </summary>
    public string? Instance { get; } = DefinitionInstance.Normalise(instance);
}
