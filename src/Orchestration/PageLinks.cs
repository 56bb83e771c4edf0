/*
 * Collects, during one pass over a definition's tree, a page reference per node key and the nodes
 * whose links can only be rewritten later. Add does both; TryGetPage sees only keys already added,
 * which is why rewriting waits on Pending until every page is in. All id and key matching is
 * ordinal, so case matters.
 */
using EPiServer.Core;
using RenleTra.Optimizely.ContentSeeder.Definitions;

namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

/// <summary>
/// The tree pass's definition-wide page map plus its deferred link-rewrite queue: pages whose
/// references can only be resolved once every page has been published wait here.
/// </summary>
internal sealed class PageLinks
{
    private readonly HashSet<string> _blockIds;
    private readonly Dictionary<string, ContentReference> _pagesByKey;
    private readonly List<(SeedNode Node, ContentReference Page)> _pending;

    public PageLinks(IEnumerable<string> blockIds)
    {
        _blockIds = new HashSet<string>(blockIds, StringComparer.Ordinal);
        _pagesByKey = new Dictionary<string, ContentReference>(StringComparer.Ordinal);
        _pending = new List<(SeedNode, ContentReference)>();
    }

    /// <summary>Pages waiting on their link rewrite, in the order they were added.</summary>
    internal IReadOnlyList<(SeedNode Node, ContentReference Page)> Pending => _pending;

    /// <summary>Registers a node's page under its key and queues it when it has references or a
    /// content-area assignment that names a page.</summary>
    internal void Add(SeedNode node, ContentReference page)
    {
        var key = node.Key;
        if (key is not null)
        {
            // A repeated key overwrites the earlier page; a node without a key is not registered
            // but can still be queued.
            _pagesByKey[key] = page;
        }
        if (node.References.Count > 0
            || node.ContentAreaAssignments.Any(NamesPage))
        {
            _pending.Add((node, page));
        }
    }

    /// <summary>True when the assignment holds an id that is not a known block id, i.e. names a page.</summary>
    internal bool NamesPage(ContentAreaAssignment assignment)
    {
        // Any id outside the block set counts as a page, unknown ids included: with blocks
        // {"hero"}, the ids ["hero", "about"] name a page, ["hero"] alone does not, and an empty
        // list names none.
        return assignment.BlockIds.Any(id => !_blockIds.Contains(id));
    }

    /// <summary>The published page registered under <paramref name="key"/>, if the tree published it.</summary>
    internal bool TryGetPage(string key, out ContentReference page)
    {
        return _pagesByKey.TryGetValue(key, out page);
    }
}
