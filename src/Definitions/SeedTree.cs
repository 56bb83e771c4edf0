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
    }
}
