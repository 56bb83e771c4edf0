/*
 * The dashboard's row for one seed definition. The tracker fills the counts; the controller sets
 * IsChanged from the fingerprint check.
 */
namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>
/// Complete records of one definition by kind (Sections counts shared-section instances and
/// blueprints), when one was last written, and whether any is partial.
/// </summary>
public sealed record SeedDefinitionStatus(
    string SeedDefinitionId,
    int Pages,
    int Blocks,
    int Sections,
    DateTime? LastSeededUtc,
    bool HasPartialRecords,
    bool IsChanged);
