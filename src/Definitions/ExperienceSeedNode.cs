/*
 * A seed node for Experience pages, which adds an ordered list of section slots to what a plain
 * SeedNode carries.
 */
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Definitions;

public sealed class ExperienceSeedNode : SeedNode
{
    /// <summary>
    /// The constructor is internal, so code outside this assembly creates these nodes through
    /// SeedFactory.Experience; every argument except sections goes unchanged to the SeedNode base.
    /// </summary>
    internal ExperienceSeedNode(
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
        : base(type, count, contentAreaAssignments, configure, imageSizes, children, videos, instance,
            imageProviders, key, references)
    {
        // A null slot list becomes empty, so SectionsOf and the slot validation can iterate over
        // it without a null check.
        Sections = sections ?? [];
    }

    /// Section slots this node's Experience page must contain.
    public IReadOnlyList<SectionSlotAssignment> Sections { get; }
}
