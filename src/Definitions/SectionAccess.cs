/*
 * These extension methods let validation and seeding code treat plain and Experience seed nodes
 * and trees alike when reading sections.
 */
using EPiServer.VisualBuilder;

namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// Reads the Visual Builder section lists off a seed node or tree. Returns an empty list when the node or
/// tree is not an Experience one, so callers need no `is ExperienceSeedNode` check.
internal static class SectionAccess
{
    /// <summary>
    /// Array.Empty returns a cached instance, so the fallback allocates nothing per call.
    /// </summary>
    public static IReadOnlyList<SectionSlotAssignment> SectionsOf(this SeedNode node) =>
        node is ExperienceSeedNode experienceNode ? experienceNode.Sections : Array.Empty<SectionSlotAssignment>();

    public static IReadOnlyList<SectionDefinition> SectionsOf(this SeedTree tree) =>
        tree is ExperienceSeedTree experienceTree ? experienceTree.Sections : Array.Empty<SectionDefinition>();
}
