/*
 * The root of a seed definition: the blocks it shares and the page nodes it creates. Validate
 * checks the rules that hold for every tree before anything is written.
 */
namespace RenleTra.Optimizely.ContentSeeder.Definitions;

public class SeedTree
{
    internal SeedTree(IReadOnlyList<BlockDefinition>? blocks = null, IReadOnlyList<SeedNode>? nodes = null)
    {
        Blocks = blocks ?? [];
        Nodes = nodes ?? [];
    }

    /// Shared blocks, referenced by Id from content-area assignments.
    public IReadOnlyList<BlockDefinition> Blocks { get; }

    /// Top-level page nodes, created under the site's root page.
    public IReadOnlyList<SeedNode> Nodes { get; }

    public virtual void Validate()
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var block in Blocks)
        {
            if (!seen.Add(block.Id))
            {
                throw new InvalidOperationException(
                    $"Duplicate id '{block.Id}' found in SeedTree.Blocks. BlockDefinition IDs must be unique.");
            }
        }

        // A reference must name a page key or a block id, so a broken link fails before anything is written.
        var targets = new HashSet<string>(seen, StringComparer.Ordinal);
        AddKeys(Nodes, targets);
        ValidateReferences(Nodes, targets);
    }

    private static void AddKeys(IReadOnlyList<SeedNode> nodes, HashSet<string> keys)
    {
        foreach (var node in nodes)
        {
            if (node.Key is not null)
            {
                keys.Add(node.Key);
            }

            AddKeys(node.Children, keys);
        }
    }

    private static void ValidateReferences(IReadOnlyList<SeedNode> nodes, HashSet<string> targets)
    {
        foreach (var node in nodes)
        {
            foreach (var reference in node.References.Where(r => !targets.Contains(r.Key)))
            {
                throw new InvalidOperationException(
                    $"'{node.Type.Name}.{reference.PropertyName}' references unknown key '{reference.Key}'. " +
                    "Give the target page that key, or declare a block with that ID in SeedTree.Blocks.");
            }

            ValidateReferences(node.Children, targets);
        }
    }
}
