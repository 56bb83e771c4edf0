/*
 * Checks a seed tree against its definition. The tree's blocks, its sections with the elements in
 * their rows and their repeating elements, and its pages with all their descendants are each
 * passed to Check along with their rule set name and type. Check allows a null name, and otherwise
 * requires the definition's generators, or for an AI definition its writing brief, to hold that
 * name for that type. Validation throws on the first entry that fails.
 */
using RenleTra.Optimizely.ContentSeeder.Definitions;

namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

/// <summary>
/// Checks that every named rule set a seed tree uses is defined for its type by the definition.
/// </summary>
internal static class InstanceNames
{
    internal static void Validate(SeedTree tree, ISeedDefinition definition)
    {
        foreach (var block in tree.Blocks)
        {
            Check(block.Instance, block.Type, definition, $"block '{block.Id}'");
        }

        // Sections are read through SectionAccess rather than from a property of the tree.
        ValidateSections(tree, definition);
        foreach (var node in tree.Nodes)
        {
            CheckNode(node, definition);
        }
    }

    private static void ValidateSections(SeedTree tree, ISeedDefinition definition)
    {
        foreach (var section in SectionAccess.SectionsOf(tree))
        {
            Check(section.Instance, section.Type, definition, $"section '{section.Id}'");
            foreach (var source in section.Rows)
            {
                CheckRow(source, definition, section.Id);
            }
        }
    }

    private static void CheckRow(ISectionRowSource source, ISeedDefinition definition, string sectionId)
    {
        // Row sources of any other kind match no case and are passed over without being checked.
        switch (source)
        {
            case RowDefinition row:
                foreach (var column in row.Columns)
                {
                    foreach (var element in column.Elements)
                    {
                        Check(
                            element.Instance,
                            element.Type,
                            definition,
                            $"an element of section '{sectionId}'"
                        );
                    }
                }

                break;
            // A repeating element is checked once, against its own type and rule set name.
            case RepeatingElementDefinition repeating:
                Check(
                    repeating.Instance,
                    repeating.Type,
                    definition,
                    $"a repeating element of section '{sectionId}'"
                );
                break;
        }
    }

    /// <summary>
    /// Checks a page and then, depth first, every child page; the message names the page by its
    /// type, since no identifier is used.
    /// </summary>
    private static void CheckNode(SeedNode node, ISeedDefinition definition)
    {
        Check(node.Instance, node.Type, definition, $"page {node.Type.Name}");
        foreach (var child in node.Children)
        {
            CheckNode(child, definition);
        }
    }

    private static void Check(
        string? instance,
        Type type,
        ISeedDefinition definition,
        string where
    )
    {
        // A null name means the default rules, which require nothing from the definition.
        if (instance is null)
        {
            return;
        }

        // An instance must name a rule set the definition holds for the element's type — generators and
        // writing briefs are the two places types are keyed.
        var defined = definition.Generators?.HasInstance(type, instance) == true
            || definition is IAiSeedDefinition ai
                && ai.WritingBrief.HasInstance(type, instance);
        // When Generators is null, the null-conditional result is not true, so only an AI
        // definition's writing brief can still supply the name. For example, rule set "hero" on a
        // given type passes if either source holds "hero" for that type.
        if (!defined)
        {
            // The message names where the rule set was used, the rule set, the type and the
            // definition's Id.
            throw new InvalidOperationException(
                $"{where} uses the rule set '{instance}' for {type.Name}, but definition '{definition.Id}' defines "
                    + $"no such set for that type. Add it with ForContentType<T>(\"{instance}\", ...) on Generators "
                    + $"or WritingBrief."
            );
        }
    }
}

/// <summary>
/// The rule sets a section and its elements were planned under, in document order.
/// </summary>
internal sealed record SectionInstancePlan(
    string? SectionInstance,
    IReadOnlyList<string?> ElementInstances
);
