/*
 * One tracker row: a piece of content a seeder created for a seed definition, in one language.
 * Seeders insert it as partial before saving the content and mark it complete with the saved
 * content id afterwards, so a row that stays partial shows an interrupted save.
 */
namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>A piece of seeded content, as recorded by <see cref="ISeedTracker"/>.</summary>
public sealed class ContentSeederRecord
{
    public Guid Id { get; set; }

    public string SeedDefinitionId { get; set; } = string.Empty;

    /// <summary>The block or section id within the definition; null for pages.</summary>
    public string? BlockDefinitionId { get; set; }

    public Guid ContentGuid { get; set; }

    /// <summary>0 until the content is saved; language branches carry the master's id.</summary>
    public int ContentId { get; set; }

    /// <summary>"Page", "Block", "SectionInstance" or "SectionBlueprint".</summary>
    public string ContentType { get; set; } = string.Empty;

    public string Language { get; set; } = string.Empty;

    public DateTime CreatedUtc { get; set; }

    public DateTime UpdatedUtc { get; set; }

    public Guid SeedRunId { get; set; }

    /// <summary>True from insertion until <see cref="ISeedTracker.MarkCompleteAsync"/>.</summary>
    public bool IsPartial { get; set; }
}
