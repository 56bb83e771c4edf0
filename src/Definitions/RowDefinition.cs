/*
 * A row made of explicitly listed columns, the counterpart to RepeatingElementDefinition among
 * section row sources; a null column list is stored as empty.
 */
namespace RenleTra.Optimizely.ContentSeeder.Definitions;

public sealed class RowDefinition(
    IReadOnlyList<ColumnDefinition>? columns = null,
    string? name = null,
    string? displayTemplateKey = null,
    IReadOnlyDictionary<string, string>? displaySettings = null)
    : ISectionRowSource
{
    public IReadOnlyList<ColumnDefinition> Columns { get; } = columns ?? [];
    public string? Name { get; } = name;
    public string? DisplayTemplateKey { get; } = displayTemplateKey;
    public IReadOnlyDictionary<string, string>? DisplaySettings { get; } = displaySettings;

    /// <summary>
    /// This call resolves to the visitor's RowDefinition overload.
    /// </summary>
    public void Accept(ISectionRowSourceVisitor visitor) => visitor.Visit(this);
}
