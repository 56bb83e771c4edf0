/*
 * Extends the base seed tree with reusable sections and checks them in Validate after the base
 * checks run. Block ids and section ids are compared as ordinal strings in one shared namespace,
 * so ids that differ only by case count as distinct. The set of declared section ids built there
 * is then passed to a recursive walk of the node tree. That walk rejects slots on types that are
 * not Experience types and slots that name undeclared sections.
 */
using EPiServer.VisualBuilder;

namespace RenleTra.Optimizely.ContentSeeder.Definitions;

public sealed class ExperienceSeedTree : SeedTree
{
    internal ExperienceSeedTree(
        IReadOnlyList<BlockDefinition>? blocks = null,
        IReadOnlyList<SeedNode>? nodes = null,
        IReadOnlyList<SectionDefinition>? sections = null)
        : base(blocks, nodes)
    {
        Sections = sections ?? [];
    }

    /// Reusable Visual Builder sections, referenced by Id from the section slots of Experience pages.
    public IReadOnlyList<SectionDefinition> Sections { get; }

    public override void Validate()
    {
        base.Validate();

        var blockIds = Blocks
            .Select(block => block.Id)
            .ToHashSet(StringComparer.Ordinal);

        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var section in Sections)
        {
            // seenIds.Add returns false on a repeat, so this one test catches both cases; e.g.
            // blocks {"hero"} with sections {"hero"} throws, and so do sections {"a","a"}.
            if (blockIds.Contains(section.Id) || !seenIds.Add(section.Id))
            {
                throw new InvalidOperationException(
                    $"Duplicate id '{section.Id}' found in SeedTree.Sections, or it collides with a " +
                    $"BlockDefinition.Id. Block and Section IDs share one namespace and must all be unique.");
            }
        }

        // After the loop seenIds holds each section id once and no block ids, so a slot that names
        // a block id fails in ValidateSlots.
        ValidateSlots(Nodes, seenIds);
    }

    private static void ValidateSlots(IReadOnlyList<SeedNode> nodes, HashSet<string> sectionIds)
    {
        foreach (var node in nodes)
        {
            var slots = node.SectionsOf();
            // The type check runs only when slots exist, so page types that declare no sections
            // pass whatever their type.
            if (slots.Count > 0 && !typeof(ExperienceData).IsAssignableFrom(node.Type))
            {
                throw new InvalidOperationException(
                    $"SeedNode for type '{node.Type.Name}' declares Sections but does not derive from " +
                    $"EPiServer.VisualBuilder.ExperienceData. Section placements are only valid on Experience pages.");
            }

            foreach (var slot in slots)
            {
                if (!sectionIds.Contains(slot.SectionId))
                {
                    throw new InvalidOperationException(
                        $"SectionSlotAssignment on '{node.Type.Name}' references unknown SectionId '{slot.SectionId}'. " +
                        $"Ensure this ID is declared in SeedTree.Sections.");
                }
            }

            // The recursion reaches children at every depth, and each one is checked against the
            // same set of section ids.
            ValidateSlots(node.Children, sectionIds);
        }
    }
}
