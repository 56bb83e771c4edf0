/*
 * Describes a reusable Visual Builder section that Experience pages reference by Id, with its
 * content type, optional configuration, media settings and row sources. The constructor validates
 * its arguments before assigning any of them: the id must not be blank, the type must not be null,
 * and rows are accepted only when the type derives from SectionData.
 */
using EPiServer.VisualBuilder;
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// A reusable section instance (Visual Builder). A structural section composes Rows → Columns →
/// Elements; other sections carry no rows.
public sealed class SectionDefinition
{
    public SectionDefinition(
        string id,
        Type type,
        Action<object, int>? configure = null,
        IReadOnlyDictionary<string, (int Width, int Height)>? imageSizes = null,
        IReadOnlyList<ISectionRowSource>? rows = null,
        IReadOnlyDictionary<string, VideoSource>? videos = null,
        string? instance = null,
        IReadOnlyDictionary<string, ImageProvider>? imageProviders = null)
    {
        // Uniqueness of the id, among sections and against block ids, is not checked here;
        // ExperienceSeedTree.Validate checks it.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(type);
        // The pattern is false for both null and empty rows, so a non-structural type passes with
        // rows: [] but throws with even one row source.
        if (rows is { Count: > 0 } && !typeof(SectionData).IsAssignableFrom(type))
        {
            throw new InvalidOperationException(
                $"SectionDefinition '{id}' declares Rows but Type '{type.Name}' does not derive from " +
                $"EPiServer.VisualBuilder.SectionData. Only structural sections can have nested rows/columns.");
        }

        Id = id;
        Type = type;
        Configure = configure;
        ImageSizes = imageSizes;
        ImageProviders = ImageSet.Merge(imageSizes, imageProviders);
        // Rows and Videos default to empty collections, while ImageSizes may stay null.
        Rows = rows ?? [];
        Videos = videos ?? new Dictionary<string, VideoSource>();
        Instance = DefinitionInstance.Normalise(instance);
    }

    /// Unique id, by which the section slots of Experience pages reference this section.
    public string Id { get; }

    public Type Type { get; }

    public Action<object, int>? Configure { get; }

    public IReadOnlyDictionary<string, (int Width, int Height)>? ImageSizes { get; }

    /// Per-property image source, merged from <see cref="ImageSizes"/> and the explicit
    /// <c>imageProviders</c> entries.
    public IReadOnlyDictionary<string, ImageProvider>? ImageProviders { get; }

    /// Ordered row sources for a structural section. Empty for sections without rows.
    public IReadOnlyList<ISectionRowSource> Rows { get; }

    public IReadOnlyDictionary<string, VideoSource> Videos { get; }

    public string Instance { get; }
}
