/*
 * Wraps Visual Builder composition calls so callers can pass an optional name: with a name, the
 * named overload is used, and otherwise the unnamed one. ApplyStyles sets a display template and
 * its settings on any node.
 */
using EPiServer.Core;
using EPiServer.VisualBuilder.Compositions;

namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

/// <summary>
/// Layout helpers: add a node, and apply a display template and its settings, in one step.
/// </summary>
internal static class CompositionNodes
{
    internal static StructureNode AddRowNode(SectionNode section, string? name) =>
        name is not null ? section.AddRow(name) : section.AddRow();

    internal static StructureNode AddColumnNode(StructureNode row, string? name) =>
        name is not null ? row.AddColumn(name) : row.AddColumn();

    internal static ComponentNode AddComponentNode(StructureNode column, BlockData element, string? name) =>
        name is not null ? column.AddComponent(element, name) : column.AddComponent(element);

    /// <summary>Applies an optional display template and its settings onto <paramref name="node"/>.</summary>
    internal static void ApplyStyles(
        CompositionNode node,
        string? displayTemplateKey,
        IReadOnlyDictionary<string, string>? displaySettings)
    {
        // When both are null, WithStyles is not called and the node is left as it was; if only one
        // is given, the other is passed as null.
        if (displayTemplateKey is null && displaySettings is null)
        {
            return;
        }

        // ToDictionary copies the settings into a new dictionary before handing them to
        // WithStyles.
        node.WithStyles(displayTemplateKey, displaySettings?.ToDictionary(k => k.Key, v => v.Value));
    }
}
