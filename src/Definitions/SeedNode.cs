/*
 * One page type in a seed tree, created Count times under its parent, with the blocks placed in
 * its content areas, its page references, media settings and child nodes.
 */
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Definitions;

public class SeedNode
{
    internal SeedNode(
        Type type,
        int count = 1,
        IReadOnlyList<ContentAreaAssignment>? contentAreaAssignments = null,
        Action<object, int>? configure = null,
        IReadOnlyDictionary<string, (int Width, int Height)>? imageSizes = null,
        IReadOnlyList<SeedNode>? children = null,
        IReadOnlyDictionary<string, VideoSource>? videos = null,
        string? instance = null,
        IReadOnlyDictionary<string, ImageProvider>? imageProviders = null,
        string? key = null,
        IReadOnlyList<ContentReferenceAssignment>? references = null)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        Type = type;
        Count = count;
        ContentAreaAssignments = contentAreaAssignments ?? [];
        Configure = configure;
        ImageSizes = imageSizes;
        ImageProviders = ImageSet.Merge(imageSizes, imageProviders);
        Children = children ?? [];
        Videos = videos ?? new Dictionary<string, VideoSource>();
        Instance = DefinitionInstance.Normalise(instance);
        Key = key;
        References = references ?? [];
    }

    public Type Type { get; }

    /// How many pages of this type are created under each parent page.
    public int Count { get; }

    public IReadOnlyList<ContentAreaAssignment> ContentAreaAssignments { get; }

    /// Called with the new page and its zero-based index after generation.
    public Action<object, int>? Configure { get; }

    public IReadOnlyDictionary<string, (int Width, int Height)>? ImageSizes { get; }

    public IReadOnlyDictionary<string, ImageProvider>? ImageProviders { get; }

    public IReadOnlyList<SeedNode> Children { get; }

    public IReadOnlyDictionary<string, VideoSource> Videos { get; }

    /// The named rule set the page is generated with; null for the default rules.
    public string? Instance { get; }

    /// Names the page so that content areas and reference properties elsewhere can point at it.
    public string? Key { get; }

    public IReadOnlyList<ContentReferenceAssignment> References { get; }
}
