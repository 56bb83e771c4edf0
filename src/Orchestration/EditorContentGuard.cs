/*
 * Reports, for one seeding definition or for all of them, the pages editors placed under seeded
 * pages, together with pages elsewhere in the site that could receive them, and moves chosen pages
 * there. ReportAsync first turns the tracker's seed records into sets of seeded page ids. It then
 * walks down from each seeded page to collect non-seeded children. Separately, it walks the site
 * from the root page to collect up to MaxTargets destinations outside every seeded tree. Move
 * takes ids picked from such a report and relocates them through the same content repository, and
 * the class keeps no state between calls beyond its injected services.
 */
using EPiServer;
using EPiServer.Core;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Definitions;

namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

/// <summary>Editor-made pages under the seeded tree, and the pages they may be moved to.</summary>
public sealed record EditorContentReport(
    IReadOnlyList<EditorPage> Pages,
    IReadOnlyList<MoveTarget> Targets);

/// <summary>Finds pages editors added beneath seeded pages, and moves them elsewhere in the site.</summary>
public sealed class EditorContentGuard
{
    // Bounds the number of move targets returned.
    private const int MaxTargets = 200;

    private readonly IContentRepository _contentRepository;
    private readonly ISeedTracker _seedTracker;
    private readonly IEnumerable<ISeedDefinition> _seedDefinitions;

    public EditorContentGuard(
        IContentRepository contentRepository,
        ISeedTracker seedTracker,
        IEnumerable<ISeedDefinition> seedDefinitions)
    {
        _contentRepository = contentRepository;
        _seedTracker = seedTracker;
        _seedDefinitions = seedDefinitions;
    }

    /// <summary>Gathers the guard's facts for <paramref name="definitionId"/>'s seeded tree, or for the
    /// union of every definition's tree when the id is <c>null</c>.</summary>
    public async Task<EditorContentReport> ReportAsync(string? definitionId, CancellationToken ct)
    {
        var restrictTo = definitionId is null ? _seedDefinitions.Select(d => d.Id).ToList() : new List<string> { definitionId };
        var allIds = _seedDefinitions.Select(d => d.Id).ToList();

        var seededPageIds = await SeededPageIdsAsync(restrictTo, ct).ConfigureAwait(false);
        // Destinations must avoid the seeded pages of every definition even when only one
        // definition is reported, so a page can't be moved into another definition's tree; with a
        // null id the first set already covers all definitions and is reused.
        var protectedPageIds = definitionId is null
            ? seededPageIds
            : await SeededPageIdsAsync(allIds, ct).ConfigureAwait(false);

        var pages = new List<EditorPage>();
        foreach (var rootId in seededPageIds)
        {
            CollectEditorPages(new ContentReference(rootId), rootId, seededPageIds, pages);
        }

        // Nested seeded pages are both loop roots and reached by recursion, so editor pages under
        // them are collected twice: for seeded A with seeded child B holding editor page E, A's
        // walk and B's walk each add E with parent B, and DistinctBy keeps the first.
        var editorPages = pages.DistinctBy(p => p.ContentId).ToList();

        var targets = new List<MoveTarget>();
        CollectTargets(ContentReference.RootPage, protectedPageIds, targets);

        return new EditorContentReport(editorPages, targets);
    }

    /// <summary>Moves each page to be a child of <paramref name="targetId"/>, together with the pages
    /// beneath it.</summary>
    public void Move(IEnumerable<int> pageIds, int targetId)
    {
        foreach (var id in pageIds)
        {
            // Pages are moved one at a time; if a move throws, the pages moved before it stay
            // moved.
            _contentRepository.Move(
                new ContentReference(id), new ContentReference(targetId),
                EPiServer.Security.AccessLevel.NoAccess, EPiServer.Security.AccessLevel.NoAccess);
        }
    }

    private async Task<HashSet<int>> SeededPageIdsAsync(
        IEnumerable<string> definitionIds, CancellationToken ct)
    {
        var ids = new HashSet<int>();
        foreach (var definitionId in definitionIds)
        {
            foreach (var record in await _seedTracker.GetByDefinitionAsync(definitionId, ct).ConfigureAwait(false))
            {
                // Only records whose content type is exactly "Page" count, so block records are
                // left out; a partial record whose page has no id yet names no page; and an id
                // recorded under several definitions collapses to one entry in the set.
                if (record.ContentType == "Page" && record.ContentId != 0)
                {
                    ids.Add(record.ContentId);
                }
            }
        }
        return ids;
    }

    private void CollectEditorPages(
        ContentReference parent, int seededParentId, ISet<int> seededPageIds, List<EditorPage> pages)
    {
        foreach (var child in _contentRepository.GetChildren<PageData>(parent))
        {
            var id = child.ContentLink.ID;
            if (seededPageIds.Contains(id))
            {
                // A seeded child has its own editor subtree.
                CollectEditorPages(child.ContentLink, id, seededPageIds, pages);
                continue;
            }
            // The walk stops at a non-seeded child, so only the topmost editor page of each branch
            // is listed, tagged with its nearest seeded ancestor; its own children travel with it
            // when it is moved.
            pages.Add(new EditorPage(id, child.Name, seededParentId));
        }
    }

    private void CollectTargets(ContentReference start, ISet<int> seededPageIds, List<MoveTarget> targets)
    {
        var stack = new Stack<ContentReference>();
        stack.Push(start);

        while (stack.Count > 0 && targets.Count < MaxTargets)
        {
            var parent = stack.Pop();
            foreach (var child in _contentRepository.GetChildren<PageData>(parent))
            {
                var id = child.ContentLink.ID;
                // Skipped pages are never pushed onto the stack, so nothing beneath the waste
                // basket or beneath a seeded page is visited either.
                if (id == ContentReference.WasteBasket.ID || seededPageIds.Contains(id))
                {
                    continue; // neither the bin nor a seeded tree is a destination
                }
                targets.Add(new MoveTarget(id, child.Name));
                stack.Push(child.ContentLink);
                if (targets.Count >= MaxTargets)
                {
                    return;
                }
            }
        }
    }
}
