/*
 * Drives seeding, dry runs, reseeding and deletion for the registered seed definitions, and hands
 * the actual content creation to block, page and section seeders and removal to a deleter. A seed
 * run builds and validates each definition's tree, then creates blocks and shared-section
 * instances with their language branches, then section blueprints, then pages, and resolves page
 * references only after every node exists. Tracker records from earlier runs decide what happens
 * to each block: a complete master record is reused, a partial one with a content id is resumed,
 * and anything else is created. Dry runs count tracker records against planned totals without
 * writing content.
 */
using System.ComponentModel.DataAnnotations;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Web.Routing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Definitions;
using RenleTra.Optimizely.ContentSeeder.Options;
using RenleTra.Optimizely.ContentSeeder.Providers.Media;

namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

internal sealed class SeedOrchestrator : ISeedOrchestrator
{
    private readonly IContentRepository _contentRepository;
    private readonly IContentLoader _contentLoader;
    private readonly IContentTypeRepository _contentTypeRepository;
    private readonly ISeedTracker _seedTracker;
    private readonly IContentGenerationProvider _contentGenerationProvider;
    private readonly IImageContentFactory _imageContentFactory;
    private readonly ISectionSeeder _sections;
    private readonly IEnumerable<ISeedDefinition> _seedDefinitions;
    private readonly ContentSeederOptions _options;
    private readonly ILogger<SeedOrchestrator> _logger;
    private readonly ISeedDefinitionAccessor _definitionAccessor;
    private readonly VideoApplier _videos;
    private readonly SeededFolders _seededFolders;
    /// <summary>
    /// The nullable helpers stay null until their property (Deleter, Translator, Blocks, Pages) is
    /// first read; after that the same instance is reused for the orchestrator's lifetime.
    /// </summary>
    private ContentDeleter? _deleter;
    private readonly DefinitionFingerprints _fingerprints;
    private LanguageTranslator? _languageTranslator;
    private readonly SaveActions _saves;
    private BlockSeeder? _blockSeeder;
    private PageSeeder? _pageSeeder;

    /// <summary>
    /// Builds a new list on every read, in registration order, and keeps duplicate ids.
    /// </summary>
    public IReadOnlyList<string> DefinitionIds => _seedDefinitions.Select(d => d.Id).ToList();

    public SeedOrchestrator(
        IContentRepository contentRepository,
        IContentLoader contentLoader,
        IContentTypeRepository contentTypeRepository,
        ISeedTracker seedTracker,
        IContentGenerationProvider contentGenerationProvider,
        IImageContentFactory imageContentFactory,
        ISectionSeeder sections,
        IOptions<ContentSeederOptions> options,
        IEnumerable<ISeedDefinition> seedDefinitions,
        ILogger<SeedOrchestrator> logger,
        ISeedDefinitionAccessor definitionAccessor,
        IVideoProvider videoProvider)
    {
        _contentRepository = contentRepository;
        _contentLoader = contentLoader;
        _contentTypeRepository = contentTypeRepository;
        _seedTracker = seedTracker;
        _contentGenerationProvider = contentGenerationProvider;
        _imageContentFactory = imageContentFactory;
        _sections = sections;
        _seedDefinitions = seedDefinitions;
        _logger = logger;
        _definitionAccessor = definitionAccessor;
        _options = options.Value;
        // These helpers are built eagerly because they hold only injected services and are passed
        // into the lazily built seeders.
        _videos = new VideoApplier(videoProvider, _logger);
        _seededFolders = new SeededFolders(_contentRepository, _contentLoader);
        _fingerprints = new DefinitionFingerprints(_seedTracker);
        _saves = new SaveActions(_logger);
    }

    /// <summary>
    /// The deleter gets every registered definition, which both DeleteAllAsync overloads rely on.
    /// </summary>
    private ContentDeleter Deleter => _deleter ??= new ContentDeleter(
        _contentRepository, _contentLoader, _sections, _seedTracker, _imageContentFactory,
        _seedDefinitions, _seededFolders, _options, _logger);

    private LanguageTranslator Translator => _languageTranslator ??= new LanguageTranslator(_contentLoader, _contentGenerationProvider, _logger);

    /// <summary>
    /// Blocks and Pages both read Translator, so they share one LanguageTranslator and the same
    /// SaveActions chooser.
    /// </summary>
    private BlockSeeder Blocks => _blockSeeder ??= new BlockSeeder(
        _contentRepository, _contentTypeRepository, _contentGenerationProvider, _seedTracker,
        _saves, _videos, Translator, _seededFolders, _options, _logger);

    private PageSeeder Pages => _pageSeeder ??= new PageSeeder(
        _contentRepository, _contentLoader, _contentTypeRepository, _seedTracker, _contentGenerationProvider,
        _saves, _videos, Translator, _sections, _logger);

    public Task SeedAsync(CancellationToken ct = default)
        => SeedDefinitionsAsync(_seedDefinitions, ct);

    public Task SeedAsync(string seedDefinitionId, CancellationToken ct = default)
        => SeedDefinitionsAsync(Select(seedDefinitionId), ct);

    public async Task ReseedAsync(CancellationToken ct = default)
    {
        // Deletion completes before seeding starts, so the seed run reads tracker records as they
        // stand after the delete.
        await DeleteAllAsync(ct).ConfigureAwait(false);
        await SeedAsync(ct).ConfigureAwait(false);
    }

    public async Task ReseedAsync(string seedDefinitionId, CancellationToken ct = default)
    {
        // Select runs before the delete, so an unknown id throws ArgumentException before anything
        // is removed.
        var definitions = Select(seedDefinitionId);
        await DeleteAllAsync(seedDefinitionId, ct).ConfigureAwait(false);
        await SeedDefinitionsAsync(definitions, ct).ConfigureAwait(false);
    }

    public Task DeleteAllAsync(CancellationToken ct = default) => Deleter.DeleteAllAsync(null, ct);

    public Task DeleteAllAsync(string seedDefinitionId, CancellationToken ct = default) => Deleter.DeleteAllAsync(seedDefinitionId, ct);

    private async Task SeedDefinitionsAsync(IEnumerable<ISeedDefinition> definitions, CancellationToken ct)
    {
        // One run id is shared by every definition seeded in this call and passed to each item
        // created.
        var seedRunId = Guid.NewGuid();
        _logger.LogInformation("Starting seed run {SeedRunId}.", seedRunId);

        foreach (var definition in definitions)
        {
            // Cancellation is checked between definitions; a definition already in progress stops
            // only at its own checks.
            ct.ThrowIfCancellationRequested();
            await SeedDefinitionAsync(definition, seedRunId, ct).ConfigureAwait(false);
        }

        _logger.LogInformation("Seed run {SeedRunId} complete.", seedRunId);
    }

    private List<ISeedDefinition> Select(string seedDefinitionId)
    {
        // Ids match with ordinal equality; if several definitions share an id, all of them are
        // returned and seeded.
        var selected = _seedDefinitions.Where(d => d.Id == seedDefinitionId).ToList();
        if (selected.Count == 0)
        {
            throw new ArgumentException($"No seed definition has the id '{seedDefinitionId}'.", nameof(seedDefinitionId));
        }

        return selected;
    }

    public Task<DryRunResult> DryRunAsync(CancellationToken ct = default)
        => DryRunDefinitionsAsync(_seedDefinitions, ct);

    public Task<DryRunResult> DryRunAsync(string seedDefinitionId, CancellationToken ct = default)
        => DryRunDefinitionsAsync(Select(seedDefinitionId), ct);

    private async Task<DryRunResult> DryRunDefinitionsAsync(IEnumerable<ISeedDefinition> definitions, CancellationToken ct)
    {
        var results = new List<DryRunDefinitionResult>();
        foreach (var definition in definitions)
        {
            ct.ThrowIfCancellationRequested();
            // The dry run builds the tree but does not validate it, so an invalid definition can
            // still be previewed.
            var tree = definition.Build();

            var existing = await _seedTracker.GetByDefinitionAsync(definition.Id, ct).ConfigureAwait(false);
            // Counts every complete record of the definition, in every language and content type.
            var nonPartialCount = existing.Count(r => !r.IsPartial);

            // The languages the run works in (master first): the configured additional languages applied to new
            // content, minus any language the definition lists in ExtraLanguages to opt out.
            var languages = SeedLanguages.Resolve(definition, _options);

            // Kind order is fixed here so the UI can rely on it (and show 0-of-N rows for kinds the run
            // would create): pages first, then blocks and shared sections, then section blueprints.
            var kinds = new List<DryRunKindCount>();
            // Each kind's total already counts one unit per language, matching the per-language
            // tracker records it is compared with. For example, 3 pages in 2 languages give a
            // total of 6; with 4 complete page records, 2 would be created.
            foreach (var (label, total, types) in PlanKinds(tree, languages.All.Count))
            {
                var existingOfKind = existing.Count(r => !r.IsPartial && types.Contains(r.ContentType));
                // The subtraction is clamped at zero, so 8 records against a total of 6 reports 0
                // rather than -2.
                kinds.Add(new DryRunKindCount(label, total, existingOfKind, Math.Max(0, total - existingOfKind)));
            }

            var wouldCreate = kinds.Sum(k => k.WouldCreate);

            // Fingerprint comparison needs the definition's languages, so it lives in the orchestrator
            // rather than in any per-kind seeder.
            var changed = await _fingerprints.HasDefinitionChangedAsync(definition.Id, tree, languages, ct).ConfigureAwait(false);
            // Any partial record means an earlier run was interrupted and would be resumed.
            var hasPartialRecords = existing.Any(r => r.IsPartial);

            results.Add(new DryRunDefinitionResult(definition.Id, wouldCreate, nonPartialCount, changed, kinds, languages.All.ToList(), hasPartialRecords));
        }

        return new DryRunResult([.. results]);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> GetChangedDefinitionsAsync(CancellationToken ct = default)
    {
        var changed = new List<string>();
        foreach (var definition in _seedDefinitions)
        {
            ct.ThrowIfCancellationRequested();
            var languages = SeedLanguages.Resolve(definition, _options);
            // The tree is rebuilt for each definition on every call, since fingerprints are
            // computed from the built tree.
            if (await _fingerprints.HasDefinitionChangedAsync(definition.Id, definition.Build(), languages, ct).ConfigureAwait(false))
            {
                changed.Add(definition.Id);
            }
        }
        return changed;
    }

    private async Task SeedDefinitionAsync(ISeedDefinition definition, Guid seedRunId, CancellationToken ct)
    {
        var tree = definition.Build();
        // All three validations run before any write, so an invalid definition fails without
        // creating content.
        tree.Validate();
        InstanceNames.Validate(tree, definition);
        // Reference properties are checked only against the ids of plain blocks, not
        // shared-section instances.
        PageSeeder.ValidateReferenceProperties(tree.Nodes, tree.Blocks.Select(b => b.Id).ToHashSet(StringComparer.Ordinal));
        // Set only after validation passes, so a definition that fails validation never becomes
        // Current.
        _definitionAccessor.Current = definition;

        // The languages the run works in: master first, then the configured additional languages applied
        // to new content, minus any language the definition lists in ExtraLanguages to opt out.
        var languages = SeedLanguages.Resolve(definition, _options);
        var masterLanguage = languages.Master;
        var additionalLanguages = languages.Additional;
        var rootPage = GetRootContentReference();

        // Records are read once; items created later in this run are not added to this list.
        var existingRecords = await _seedTracker.GetByDefinitionAsync(definition.Id, ct).ConfigureAwait(false);

        // No records means the definition has never been seeded: record its fingerprint now,
        // so a later definition change shows as changed in the dry run.
        if (existingRecords.Count == 0)
        {
            await _seedTracker.SetDefinitionFingerprintAsync(definition.Id, DefinitionFingerprints.ComputeFingerprint(tree, languages), ct).ConfigureAwait(false);
        }

        // Only pages use the resume index; blocks are matched directly against existingRecords
        // below.
        var completePagesQueue = BuildResumeIndex(existingRecords, masterLanguage);

        // Blocks and shared-section instances share this ordinal keyspace, and a later item with
        // the same id overwrites an earlier entry.
        var blockRefs = new Dictionary<string, ContentReference>(StringComparer.Ordinal);

        // Blocks and shared-section instances both fill the slots a page's nodes reference by definition
        // id; they differ only in content type and where they're recorded (Block vs SectionInstance).
        var blockItems = tree.Blocks.Select(block => (block, trackingContentType: "Block"))
            .Concat(_sections.SharedSectionBlocks(tree).Select(block => (block, trackingContentType: "SectionInstance")));
        // Blocks come before pages because pages are seeded with blockRefs as input.
        foreach (var (blockDef, trackingContentType) in blockItems)
        {
            ct.ThrowIfCancellationRequested();

            // A complete master-language record for this definition id and type means it was seeded
            // in an earlier run: reuse it rather than creating a duplicate.
            var existingMasterRecord = existingRecords
                .Where(r => r.BlockDefinitionId == blockDef.Id && r.Language == masterLanguage && r.ContentType == trackingContentType)
                .OrderByDescending(r => !r.IsPartial)
                .FirstOrDefault();

            ContentReference blockRef;
            // This branch takes a non-null record that is not partial.
            if (existingMasterRecord is not { IsPartial: true } && existingMasterRecord is not null)
            {
                blockRef = new ContentReference(existingMasterRecord.ContentId);
                blockRefs[blockDef.Id] = blockRef;
                _logger.LogDebug("Skipping existing block {BlockId}.", blockDef.Id);
            }
            else if (existingMasterRecord is { IsPartial: true, ContentId: > 0 })
            {
                blockRef = new ContentReference(existingMasterRecord.ContentId);
                blockRefs[blockDef.Id] = blockRef;
                _logger.LogDebug("Resuming partial block {BlockId} from ContentId {ContentId}.", blockDef.Id, existingMasterRecord.ContentId);
            }
            else
            {
                blockRef = await Blocks.CreateBlockAsync(blockDef, definition.Id, masterLanguage, seedRunId, ct, trackingContentType).ConfigureAwait(false);
                blockRefs[blockDef.Id] = blockRef;
            }

            // Branches are checked even when the master item was reused, so a missing translation
            // is added on a later run.
            foreach (var lang in additionalLanguages)
            {
                ct.ThrowIfCancellationRequested();

                // FirstOrDefault takes the first matching record, without preferring complete ones
                // as the master lookup does.
                var existingBranchRecord = existingRecords
                    .FirstOrDefault(r => r.BlockDefinitionId == blockDef.Id && r.Language == lang && r.ContentType == trackingContentType);

                if (existingBranchRecord is { IsPartial: false })
                {
                    _logger.LogDebug("Skipping existing block branch {BlockId}/{Language}.", blockDef.Id, lang);
                    continue;
                }

                // A partial branch record does not stop this call, so an interrupted branch is
                // attempted again.
                await Blocks.CreateBlockLanguageBranchAsync(blockDef, blockRef, definition.Id, masterLanguage, lang, seedRunId, ct, trackingContentType).ConfigureAwait(false);
            }
        }

        // Blueprints are seeded after blocks and receive the same earlier records so they can
        // resume.
        var sectionSet = await _sections.SeedBlueprintsAsync(tree, definition.Id, masterLanguage, seedRunId, existingRecords, ct).ConfigureAwait(false);

        // PageLinks starts from the block ids so references can point at blocks as well as pages.
        var links = new PageLinks(blockRefs.Keys);
        // Nodes start at depth 0 under the root page and are seeded in the master and additional
        // languages.
        await Pages.SeedNodesAsync(tree.Nodes, rootPage, definition.Id, masterLanguage, additionalLanguages, blockRefs, sectionSet, 0, seedRunId, completePagesQueue, links, ct).ConfigureAwait(false);

        // All nodes exist now, so page references can finally be resolved by id.
        Pages.ApplyReferences(links, blockRefs, masterLanguage, additionalLanguages, ct);
    }

    /// <summary>
    /// Indexes a definition's previously created pages by the location they occupy: parent content id,
    /// type and name, oldest first. That identity is what re-runs match on. Pages whose content
    /// was deleted since an earlier run are skipped and created again.
    /// </summary>
    private ResumeIndex BuildResumeIndex(IReadOnlyList<ContentSeederRecord> records, string masterLanguage)
    {
        var index = new ResumeIndex();
        var cultureInfo = Cultures.Resolve(masterLanguage, _logger);
        // Only complete master-language page records are indexed; language branches and partial
        // pages are left out.
        foreach (var record in records.Where(r => r.ContentType == "Page" && !r.IsPartial && string.Equals(r.Language, masterLanguage, StringComparison.OrdinalIgnoreCase)).OrderBy(r => r.CreatedUtc))
        {
            // The lookup uses the master culture because the indexed records are master-language
            // pages.
            if (!_contentLoader.TryGet<IContent>(new ContentReference(record.ContentId), cultureInfo, out var content))
            {
                _logger.LogDebug("Page {ContentId} from an earlier run no longer exists and will be created again.", record.ContentId);
                continue;
            }

            // Keying on the live parent id and content type id means a page moved since the
            // earlier run is matched where it now sits.
            index.Add(content.ParentLink.ID, content.ContentTypeID, record);
        }

        return index;
    }

    /// <summary>
    /// Seeded top-level nodes are placed under the site's root page.
    /// </summary>
    private static ContentReference GetRootContentReference() => ContentReference.RootPage;

    /// <summary>
    /// The kinds a definition seeds, in the order a dry-run reports them: pages, then (when it has
    /// sections to seed) blocks and shared sections, then section blueprints.
    /// <paramref name="languageCount"/> is the number of languages seeded per unit.
    /// </summary>
    private IEnumerable<(string Kind, int Total, string[] Types)> PlanKinds(SeedTree tree, int languageCount)
    {
        var (structural, shared) = _sections.CountSections(tree);
        var pageCount = CountNodes(tree.Nodes);
        // For example, 2 blocks and 1 shared section in 2 languages plan 3 × 2 = 6 items.
        var blocksAndShared = tree.Blocks.Count + shared;

        yield return ("Pages", pageCount * languageCount, ["Page"]);
        if (!_sections.SupportsSections)
        {
            // Classic Optimizely has no SectionInstance or SectionBlueprint types: blocks are all there is.
            yield return ("Blocks", tree.Blocks.Count * languageCount, ["Block"]);
        }
        else
        {
            yield return ("Blocks and shared sections", blocksAndShared * languageCount, ["Block", "SectionInstance"]);
            // Blueprints are not multiplied by languageCount, so each is counted once.
            yield return ("Section blueprints", structural, ["SectionBlueprint"]);
        }
    }

    /// <summary>
    /// Each node stands for Count copies, and its whole subtree repeats under every copy. For
    /// example, a node with Count 2 whose child has Count 3 gives 2 + 3 × 2 = 8 pages; with a
    /// grandchild of Count 1 under that child, the child's subtree is 3 + 1 × 3 = 6, and the total
    /// becomes 2 + 6 × 2 = 14.
    /// </summary>
    private static int CountNodes(IReadOnlyList<SeedNode> nodes)
    {
        var count = 0;
        foreach (var node in nodes)
        {
            count += node.Count;
            count += CountNodes(node.Children) * node.Count;
        }

        return count;
    }
}
