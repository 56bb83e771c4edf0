/*
 * Holds one column of a section row as its ordered elements plus an optional name and display
 * settings, and stores a null element list as an empty list.
 */
namespace RenleTra.Optimizely.ContentSeeder.Definitions;

public sealed class ColumnDefinition(
    IReadOnlyList<ElementDefinition>? elements = null,
    string? name = null,
    string? displayTemplateKey = null,
    IReadOnlyDictionary<string, string>? displaySettings = null)
{
    public IReadOnlyList<ElementDefinition> Elements { get; } = elements ?? [];
    public string? Name { get; } = name;
    public string? DisplayTemplateKey { get; } = displayTemplateKey;
    public IReadOnlyDictionary<string, string>? DisplaySettings { get; } = displaySettings;
}
