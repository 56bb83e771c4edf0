/*
 * Rebuilds a language branch's visual layout from the master version. The master's experience data
 * is loaded and mapped to a composition, and its sections, rows, columns and components are walked
 * in order to build a parallel tree. Each inline block met on the way is cloned and queued as a
 * translation job, tagged with the rule set an InstanceCursor reads off the slot plan, while
 * blocks with their own content reference are placed as they are. The queued jobs are then
 * grouped, one representative per group is translated or regenerated in parallel, and its values
 * are copied onto the rest. Only after that is the finished tree written into the branch, and
 * because the cursor is state shared across the walk, nodes must be visited in model order for
 * plan entries to line up.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Text;
using EPiServer;
using EPiServer.Core;
using EPiServer.VisualBuilder;
using EPiServer.VisualBuilder.Compositions;
using Microsoft.Extensions.Logging;
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

/// <summary>
/// Builds an item's inline layout by walking the master version's structure and handing each
/// piece of content to the configured provider for the target language.
/// </summary>
/// <param name="contentLoader">Loads the master version's experience data.</param>
/// <param name="contentGenerationProvider">The resolved content provider; called per element.</param>
/// <param name="compositionMapper">Converts experience data to and from a composition.</param>
/// <param name="runner">Runs the distinct inline elements together, bounded by parallelism.</param>
/// <param name="logger">Diagnostics for translations and skipped nodes.</param>
internal sealed class CompositionTranslator(
    IContentLoader contentLoader,
    IContentGenerationProvider contentGenerationProvider,
    ICompositionMapper compositionMapper,
    GenerationRunner runner,
    ILogger logger
)
{
    /// <summary>
    /// Builds a branch's layout by walking the master version's structure and showing each
    /// piece in the branch's own language, so what the editor opens has the right text to
    /// the right element.
    /// </summary>
    /// <remarks>
    /// The branch's structure is taken from the master rather than kept from whatever the
    /// copy carried. The inline elements are translated first, together, up to the runner's
    /// parallelism, and only then written to the branch.
    /// </remarks>
    internal async Task CopyCompositionToBranchAsync(
        ExperienceData branch,
        ContentReference masterRef,
        string masterLanguage,
        string language,
        CancellationToken ct,
        IReadOnlyList<SectionInstancePlan>? slotPlans = null
    )
    {
        // The master's layout, loaded in the master's own language.
        if (
            !contentLoader.TryGet<ExperienceData>(
                masterRef.ToReferenceWithoutVersion(),
                Cultures.Resolve(masterLanguage, logger),
                out var masterLayout
            )
        )
        {
            // When the master can't be loaded in its own language, the branch is left unchanged
            // and only this warning records it.
            logger.LogWarning(
                "Could not load the master version of {Page} to copy its layout to '{Language}'.",
                masterRef,
                language
            );
            return;
        }

        // Through the mapper: its composition model differs between Optimizely Visual Builder
        // releases, and only the Optimizely-referencing mapper project carries one per release.
        var structure = compositionMapper.ToComposition(masterLayout, false);
        // A null composition from the mapper means there is nothing to copy; the branch is left as
        // it is, and unlike the load failure above, nothing is logged.
        if (structure is null)
        {
            return;
        }

        // The new tree is built against the branch's own experience data, but nothing reaches the
        // branch until Populate at the end.
        var target = new Composition { ExperienceData = branch };
        // Filled by the walk below; each job's Target is the clone already placed in the new tree,
        // so filling it later fills the tree.
        var translations = new List<TranslationJob>();

        // The slot plan supplies each element's instance. Cloning and translation run as separate
        // passes, so the plan travels with the call rather than in ambient scope. A page with no
        // planned slots gets the default rule sets.
        var cursor = new InstanceCursor(slotPlans ?? [], logger);
        await CloneNodesAsync(structure.Nodes, target, masterLanguage, language, translations, cursor, ct)
            .ConfigureAwait(false);

        // Must complete before Populate, since the clones in the tree are empty or still in the
        // master's language until their jobs have run.
        await TranslateAllAsync(translations, masterLanguage, language, ct).ConfigureAwait(false);

        compositionMapper.Populate(branch, target);
    }

    /// <summary>
    /// Translates the collected items over the configured parallelism, one representative per
    /// distinct piece of content and rule set, then copies the result onto every other instance
    /// of it.
    /// </summary>
    private async Task TranslateAllAsync(
        IReadOnlyList<TranslationJob> jobs,
        string masterLanguage,
        string language,
        CancellationToken ct
    )
    {
        // Jobs are grouped on rule set plus content key, joined by a newline, with a null rule set
        // joining as an empty string. For example, three inline elements of one type with
        // identical property values under rule set "hero" form one group of three, while the same
        // content under "hero" and under the defaults forms two groups.
        var groups = jobs.GroupBy(j => j.Instance + "\n" + TranslationKey(j.Source)).Select(g => g.ToList()).ToList();
        logger.LogInformation(
            "Translating {Count} layout elements ({Distinct} distinct) to '{Language}', up to {Parallel} at a time…",
            jobs.Count,
            groups.Count,
            language,
            runner.Parallelism
        );
        var timer = Stopwatch.StartNew();
        // Each group becomes one delegate that runs only its first job, passing the runner's token
        // through; the other jobs in the group wait for the copy step.
        await runner.RunAsync(
                groups.Select<List<TranslationJob>, Func<CancellationToken, Task>>(group =>
                    token => TranslateInlineAsync(group[0].Source, group[0].Target, group[0].Instance, masterLanguage,
                        language, token)),
                ct
            )
            .ConfigureAwait(false);
        // Runs only after the runner has finished every group, so each representative is complete
        // before its values are copied.
        foreach (var group in groups)
        {
            foreach (var duplicate in group.Skip(1))
            {
                CopyContent(group[0].Target, duplicate.Target);
            }
        }

        logger.LogInformation(
            "Translated {Count} layout elements to '{Language}' in {Seconds:0.0}s.",
            jobs.Count,
            language,
            timer.Elapsed.TotalSeconds
        );
    }

    /// <summary>
    /// The type plus every content property but content areas. Four elements sharing a type but
    /// not the same underlying content — four "hero sliders" pointing at different slides — are
    /// four jobs, where copying one's generated properties across would leave four elements
    /// showing the same thing.
    /// </summary>
    private static string TranslationKey(object source)
    {
        // The key starts with the element's full type name, so equal values on two different types
        // never share a job.
        var builder = new StringBuilder(source.GetOriginalType().FullName);
        foreach (var property in ContentProperties.GetContentProperties(source.GetOriginalType()))
        {
            // Content areas are left out of the key, so two elements that differ only in their
            // content areas fall into the same group.
            if (property.PropertyType == typeof(ContentArea))
            {
                continue;
            }

            // Each property adds a line such as "Heading=Welcome", with the value appended in its
            // string form; a null value adds nothing after the equals sign.
            builder.Append('\n').Append(property.Name).Append('=')
                .Append((property.GetValue(source)));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Copies every content property except content areas from a group's representative onto a
    /// duplicate, so a duplicate's content areas keep whatever its clone carried from the master.
    /// </summary>
    private static void CopyContent(object from, object to)
    {
        foreach (var property in ContentProperties.GetContentProperties(from.GetOriginalType()))
        {
            if (property.PropertyType == typeof(ContentArea))
            {
                continue;
            }

            var value = property.GetValue(from);

            // Each copy gets its own XhtmlString built from the markup, rather than sharing
            // the representative's instance.
            property.SetValue(to, value is XhtmlString fragment ? new XhtmlString(fragment.ToString()) : value);
        }
    }

    /// <summary>
    /// Hands the element over to the provider, then carries the source's videos across to
    /// the target.
    /// </summary>
    /// <remarks>
    /// A provider that can translate gets the source to translate from; any other provider
    /// populates the target afresh in the target language. Both run under the element's rule set.
    /// </remarks>
    private async Task TranslateInlineAsync(
        object source,
        object target,
        string instance,
        string masterLanguage,
        string language,
        CancellationToken ct
    )
    {
        // The using declaration keeps the element's rule set entered for both the provider call
        // and the video step, and leaves it when the method returns.
        using var _ = SeedInstanceScope.Enter(instance);

        var sourceType = source.GetOriginalType();
        // The property list is read from the source's type and passed to whichever provider runs,
        // so both see the same set of properties.
        var properties = ContentProperties.GetContentProperties(sourceType).ToList();
        // A provider that also implements the translation interface takes this branch and is given
        // the source together with the master language.
        if (contentGenerationProvider is IContentTranslationProvider translator)
        {
            await translator
                .TranslateAsync(source, target, properties, masterLanguage, language, sourceType, ct)
                .ConfigureAwait(false);
        }
        else
        {
            await contentGenerationProvider
                .PopulateAsync(target, properties, language, sourceType, null, ct)
                .ConfigureAwait(false);
        }

        // Runs after either provider call, for each representative; duplicates get their values
        // through CopyContent instead.
        VideoApplier.PreserveVideos(source, target);
    }

    /// <summary>Walks one node's children in order, recording a translation job for each element.</summary>
    /// <remarks>
    /// A slot comes off the plan for each section or element placed directly at the root; an inline
    /// element takes the next element rule set of the current section.
    /// </remarks>
    private async Task CloneNodesAsync(
        IEnumerable<CompositionNode> sourceNodes,
        StructureNode parent,
        string masterLanguage,
        string language,
        IList<TranslationJob> translations,
        InstanceCursor cursor,
        CancellationToken ct
    )
    {
        // Cancellation is checked before each node, so a long layout stops between nodes rather
        // than partway through one.
        foreach (var node in sourceNodes)
        {
            ct.ThrowIfCancellationRequested();

            CompositionNode copy;
            switch (node)
            {
                // A section matches only when its parent is the root; a section anywhere else
                // falls through to the default case and is skipped. Taking a slot and starting a
                // section also resets the element count, and once the plan runs out the section
                // gets a null slot and therefore the default rules.
                case SectionNode section when parent is Composition compositionRoot:
                {
                    // A section joins the tree only at the root.
                    cursor.StartSection(cursor.NextSlot());
                    copy = await CloneSectionAsync(section, compositionRoot, masterLanguage, language,
                            translations, cursor, ct)
                        .ConfigureAwait(false);

                    break;
                }
                // Matches a component under any parent: the root, a section or a column.
                case ComponentNode component:
                {
                    // An element directly at the root takes a slot of its own.
                    if (parent is Composition)
                    {
                        // The slot is used up so later root sections stay aligned with the plan,
                        // and the element reads its rule set from that slot.
                        cursor.StartSection(cursor.NextSlot());
                    }

                    copy = await CloneComponentAsync(component, parent, masterLanguage, language, translations,
                            cursor, ct)
                        .ConfigureAwait(false);

                    break;
                }
                // A row is copied only under a section; a row found anywhere else reaches the
                // default case.
                case StructureNode { NodeType: LayoutStructureType.Row } row when parent is SectionNode parentSection:
                {
                    var rowCopy = CompositionNodes.AddRowNode(parentSection, row.Name);
                    copy = rowCopy;
                    await CloneNodesAsync(row.Nodes, rowCopy, masterLanguage, language, translations, cursor, ct)
                        .ConfigureAwait(false);

                    break;
                }
                // A column is copied under whatever parent it appears in.
                case StructureNode { NodeType: LayoutStructureType.Column } column:
                {
                    var columnCopy = CompositionNodes.AddColumnNode(parent, column.Name);
                    copy = columnCopy;
                    await CloneNodesAsync(column.Nodes, columnCopy, masterLanguage, language, translations, cursor, ct)
                        .ConfigureAwait(false);

                    break;
                }
                default:
                    // An unmatched node is dropped along with everything beneath it, and no slot
                    // or element entry is taken for it.
                    logger.LogWarning(
                        "Skipping a {NodeType} composition node when copying a layout to '{Language}'.",
                        node.NodeType,
                        language
                    );
                    // Skips the display-template step, since no copy exists for this node.
                    continue;
            }

            // Carry the display template over, so its layout markup — and any settings that
            // template reads — survive onto the copy.
            if (node.DisplayTemplateKey is not null || node.DisplaySettings?.Count > 0)
            {
                // Applied only when a template key or a non-empty settings dictionary is present,
                // and the settings are copied into a new dictionary so the copy does not share the
                // master's.
                copy.WithStyles(
                    node.DisplayTemplateKey,
                    node.DisplaySettings is null ? null : new Dictionary<string, string>(node.DisplaySettings)
                );
            }
        }
    }

    /// <summary>Copies a section, recording its content for translation when it has none of its own.</summary>
    private async Task<SectionNode> CloneSectionAsync(
        SectionNode section,
        Composition root,
        string masterLanguage,
        string language,
        IList<TranslationJob> translations,
        InstanceCursor cursor,
        CancellationToken ct
    )
    {
        var sectionData = section.SectionData;
        // A shared section is added by reference and returned at once, so its rows are not walked
        // and no element entries are read for it.
        if (HasIdentity(sectionData))
        {
            return section.Name is null
                ? root.AddSection(sectionData)
                : root.AddSection(sectionData, section.Name);
        }

        // Only a section without its own reference reaches this point; its clone becomes the
        // target and the master's data stays the source.
        var sectionDataCopy = sectionData.CreateWritableClone();
        // The section's job is queued before its children are walked, so it comes ahead of its
        // elements in the job list.
        translations.Add(new TranslationJob(sectionData, sectionDataCopy, cursor.SectionInstance));
        var copy = section.Name is null ? root.AddSection(sectionDataCopy) : root.AddSection(sectionDataCopy, section.Name);
        // Rows and columns are built under the new section, and its inline elements draw on the
        // element entries this section's slot opened.
        await CloneNodesAsync(section.Nodes, copy, masterLanguage, language, translations, cursor, ct)
            .ConfigureAwait(false);

        return copy;
    }

    /// <summary>Copies a component, recording its content for translation when it has none of its own.</summary>
    private async Task<ComponentNode> CloneComponentAsync(
        ComponentNode component,
        StructureNode parent,
        string masterLanguage,
        string language,
        IList<TranslationJob> translations,
        InstanceCursor cursor,
        CancellationToken ct
    )
    {
        var componentData = component.Component;
        // Only inline components are cloned, queued and given the next element rule set; a shared
        // component is placed as it is and takes no element entry.
        if (!HasIdentity(componentData))
        {
            var clone = componentData.CreateWritableClone();
            translations.Add(new TranslationJob(componentData, clone, cursor.NextElement()));
            componentData = clone;
        }

        // The node is added with either the original shared block or the clone queued above.
        return CompositionNodes.AddComponentNode(parent, componentData, component.Name);
    }

    /// <summary>Whether a block is shared content with its own reference, which the copy uses as it is.</summary>
    private static bool HasIdentity(BlockData block) => block is IContent { ContentLink: { } link } && !ContentReference.IsNullOrEmpty(link);

    /// <summary>One piece of inline content queued for translation: its source and the copy to fill.</summary>
    /// <param name="Instance">
    /// The named rule set the element was planned under; null for the default rules.
    /// </param>
    private sealed record TranslationJob(object Source, object Target, string? Instance);

    /// <summary>
    /// Walks a branch's new layout in model order, handing each element the rule set it was planned
    /// under.
    /// </summary>
    /// <remarks>
    /// The plan is parallel to the compositions in their original order. If a copy's shape doesn't
    /// match it, the mismatch is logged once, the walk continues, and what it can't match falls back
    /// to the defaults.
    /// </remarks>
    private sealed class InstanceCursor(IReadOnlyList<SectionInstancePlan> slots, ILogger logger)
    {
        /// <summary>
        /// Index of the next plan slot.
        /// </summary>
        private int _slot;
        /// <summary>
        /// The slot opened by the latest root section or element, or null when none has been opened
        /// or the plan ran out.
        /// </summary>
        private SectionInstancePlan? _section;
        /// <summary>
        /// Index of the next element entry within the current slot.
        /// </summary>
        private int _element;
        /// <summary>
        /// Ensures the mismatch warning appears at most once per cursor, which means once per
        /// branch copy.
        /// </summary>
        private bool _warned;

        /// <summary>The current section's rule set, for the section's own translation job.</summary>
        internal string? SectionInstance => _section?.SectionInstance;

        /// <summary>The next section's slot — null past the end of the plan.</summary>
        internal SectionInstancePlan? NextSlot()
        {
            // With a plan of two slots, the first two root sections or root elements get them, and
            // a third gets null and triggers the warning.
            if (_slot < slots.Count)
            {
                return slots[_slot++];
            }

            Mismatch();
            return null;
        }

        /// <summary>Opens a slot — a section's own and those below it — for element counting.</summary>
        internal void StartSection(SectionInstancePlan? section)
        {
            // Even a null slot is stored, so that NextElement after it returns null and warns
            // instead of reading the previous section's entries.
            _section = section;
            _element = 0;
        }

        /// <summary>The next element's rule set within the current section — null past the section's end.</summary>
        internal string? NextElement()
        {
            // For a slot with entries ["a", null], the first call returns "a" and the second
            // returns a planned null without warning; a third call finds no entries left, warns
            // and returns null.
            if (_section?.ElementInstances is { } elements && _element < elements.Count)
            {
                return elements[_element++];
            }

            Mismatch();
            return null;
        }

        private void Mismatch()
        {
            // Later mismatches in the same walk still fall back to the defaults, but they are not
            // logged.
            if (_warned)
            {
                return;
            }

            _warned = true;
            logger.LogWarning(
                "A layout's sections or elements do not match the seed definition they were planned from. Those "
                    + "without a planned named rule set use the default rules."
            );
        }
    }
}
