/*
 * Static entry points for building seed definitions, each a thin wrapper that passes its arguments
 * unchanged to a constructor or to a set's builder method. Because the constructors of the
 * Experience node and tree are internal, Experience and the three-argument Tree are how code
 * outside this assembly creates those types. Image and Video each start a new ImageSet or VideoSet
 * holding one entry.
 */
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Definitions;

public static class SeedFactory
{
    public static ExperienceSeedNode Experience(
        Type type,
        int count = 1,
        IReadOnlyList<ContentAreaAssignment>? contentAreaAssignments = null,
        IReadOnlyList<SectionSlotAssignment>? sections = null,
        Action<object, int>? configure = null,
        IReadOnlyDictionary<string, (int Width, int Height)>? imageSizes = null,
        IReadOnlyList<SeedNode>? children = null,
        IReadOnlyDictionary<string, VideoSource>? videos = null,
        string? instance = null,
        IReadOnlyDictionary<string, ImageProvider>? imageProviders = null,
        string? key = null,
        IReadOnlyList<ContentReferenceAssignment>? references = null)
        => new(type, count, contentAreaAssignments, sections, configure, imageSizes, children, videos, instance,
            imageProviders, key, references);

    /// <summary>
    /// The parameters here have no defaults, so only a call with all three arguments selects this
    /// overload and returns an ExperienceSeedTree; a call with one or two arguments selects the
    /// plain SeedTree overload below.
    /// </summary>
    public static ExperienceSeedTree Tree(
        IReadOnlyList<BlockDefinition>? blocks,
        IReadOnlyList<SeedNode>? nodes,
        IReadOnlyList<SectionDefinition>? sections)
        => new(blocks, nodes, sections);

    /// <summary>
    /// The result is a plain SeedNode with no sections parameter, so pages that need section slots
    /// must be built with Experience.
    /// </summary>
    public static SeedNode Page(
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
        => new(type, count, contentAreaAssignments, configure, imageSizes, children, videos, instance,
            imageProviders, key, references);

    /// <summary>
    /// The arguments go to the ContentReferenceAssignment constructor in the same order: property
    /// first, then key.
    /// </summary>
    public static ContentReferenceAssignment Reference(string property, string key) => new(property, key);

    public static ImageSet Image(string property, int width, int height, ImageProvider? provider = null)
        => new ImageSet().Image(property, width, height, provider);

    public static VideoSet Video(string property, VideoSource source) => new VideoSet().Video(property, source);

    /// <summary>
    /// The result is a plain SeedTree, so the section checks in ExperienceSeedTree.Validate never
    /// run on it.
    /// </summary>
    public static SeedTree Tree(
        IReadOnlyList<BlockDefinition>? blocks = null,
        IReadOnlyList<SeedNode>? nodes = null)
        => new(blocks, nodes);
}
