/*
 * Holds a page's reference to one section by id, plus an optional name and display settings for
 * that placement.
 */
namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// Declares that an Experience page must contain one instance of a particular reusable section; pages
/// reference the SectionDefinition by Id.
public sealed class SectionSlotAssignment
{
    public SectionSlotAssignment(
        string sectionId,
        string? name = null,
        string? displayTemplateKey = null,
        IReadOnlyDictionary<string, string>? displaySettings = null)
    {
        // Only a blank id is rejected here; ExperienceSeedTree.Validate later checks whether the
        // id names a declared section.
        ArgumentException.ThrowIfNullOrWhiteSpace(sectionId);
        SectionId = sectionId;
        Name = name;
        DisplayTemplateKey = displayTemplateKey;
        DisplaySettings = displaySettings;
    }

    public string SectionId { get; }
    public string? Name { get; }
    public string? DisplayTemplateKey { get; }
    public IReadOnlyDictionary<string, string>? DisplaySettings { get; }
}
