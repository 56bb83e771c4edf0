/*
 * Validates and stores a row source that fills a section row with repeated copies of a single
 * block type, and it takes part in visitor dispatch alongside RowDefinition. All the checks run in
 * the constructor, so every instance has a type assignable to BlockData and satisfies 1 <=
 * MinColumns <= MaxColumns. ImageSizes is kept as given, and ImageProviders holds ImageSizes
 * merged with the explicit providers. Videos defaults to an empty dictionary.
 */
using EPiServer.Core;
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// A section row source that repeats one block definition across between <c>MinColumns</c> and
/// <c>MaxColumns</c> columns.
public sealed class RepeatingElementDefinition : ISectionRowSource
{
    public RepeatingElementDefinition(
        Type type,
        string? name = null,
        int minColumns = 1,
        int maxColumns = 1,
        Action<object, int>? configure = null,
        IReadOnlyDictionary<string, (int Width, int Height)>? imageSizes = null,
        string? displayTemplateKey = null,
        IReadOnlyDictionary<string, string>? displaySettings = null,
        bool reuseContent = false,
        IReadOnlyDictionary<string, VideoSource>? videos = null,
        string? instance = null,
        IReadOnlyDictionary<string, ImageProvider>? imageProviders = null)
    {
        ArgumentNullException.ThrowIfNull(type);
        // A page or media type is rejected here with InvalidOperationException, not with an
        // argument exception.
        if (!typeof(BlockData).IsAssignableFrom(type))
        {
            throw new InvalidOperationException(
                $"RepeatingElementDefinition Type '{type.Name}' does not derive from EPiServer.Core.BlockData.");
        }

        // The checks run in order, minimum first and then the range.
        if (minColumns < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(minColumns), minColumns, "minColumns must be at least 1.");
        }

        // e.g. minColumns 2 with the default maxColumns 1 throws here, so raising the minimum also
        // requires passing a maximum.
        if (maxColumns < minColumns)
        {
            throw new ArgumentOutOfRangeException(nameof(maxColumns), maxColumns, "maxColumns must not be less than minColumns.");
        }

        Type = type;
        Name = name;
        MinColumns = minColumns;
        MaxColumns = maxColumns;
        Configure = configure;
        ImageSizes = imageSizes;
        ImageProviders = ImageSet.Merge(imageSizes, imageProviders);
        DisplayTemplateKey = displayTemplateKey;
        DisplaySettings = displaySettings;
        ReuseContent = reuseContent;
        Videos = videos ?? new Dictionary<string, VideoSource>();
        Instance = DefinitionInstance.Normalise(instance);
    }

    public Type Type { get; }

    public string? Name { get; }

    public int MinColumns { get; }

    public int MaxColumns { get; }

    public Action<object, int>? Configure { get; }

    public IReadOnlyDictionary<string, (int Width, int Height)>? ImageSizes { get; }

    /// Per-property image source, merged from <see cref="ImageSizes"/> and the explicit
    /// <c>imageProviders</c> entries.
    public IReadOnlyDictionary<string, ImageProvider>? ImageProviders { get; }

    public string? DisplayTemplateKey { get; }
    public IReadOnlyDictionary<string, string>? DisplaySettings { get; }

    public bool ReuseContent { get; }

    public IReadOnlyDictionary<string, VideoSource> Videos { get; }

    public string Instance { get; }

    /// <summary>
    /// Double dispatch: this call resolves to the visitor's RepeatingElementDefinition overload at
    /// compile time, so callers that hold an ISectionRowSource need no type switch.
    /// </summary>
    public void Accept(ISectionRowSourceVisitor visitor) => visitor.Visit(this);
}
