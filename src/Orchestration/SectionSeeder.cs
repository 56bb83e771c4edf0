/*
 * Seeds Visual Builder sections for a seed run and places them on pages. SeedBlueprintsAsync walks
 * the tree's section definitions, creates one blueprint per SectionData type that has no complete
 * tracking record, and returns a SectionSet that maps section IDs to SectionRefs.
 * PlaceSectionsAsync uses that set for each page: it turns every slot into an inline copy of its
 * blueprint filled with rows, columns and elements, or into a component that points at shared
 * content, and then saves the page once. Elements go through three phases: RowPlanner plans
 * ElementJobs, GenerationRunner fills them in parallel, and they are materialised and added one at
 * a time in layout order. CopyLayoutToBranchAsync hands a slot plan to CompositionTranslator;
 * every ISectionSet given to these methods must come from SeedBlueprintsAsync, because Refs casts
 * it back to SectionSet.
 */
using System.Diagnostics;
using System.Reflection;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.VisualBuilder;
using EPiServer.VisualBuilder.Compositions;
using Microsoft.Extensions.Logging;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Definitions;
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

/// <summary>
/// <see cref="ISectionSeeder"/>: the CMS 13 Visual Builder section machinery. Builds section
/// blueprints (<see cref="BlockData"/> + <i>Sections</i> structure) once per seed run and materialises one
/// block per slot on each page; copies a page's section slots onto translation branches.
/// </summary>
internal sealed class SectionSeeder : ISectionSeeder
{
    private readonly IContentRepository _contentRepository;
    private readonly IContentLoader _contentLoader;
    private readonly IContentTypeRepository _contentTypeRepository;
    private readonly IContentGenerationProvider _contentGenerationProvider;
    private readonly IBlueprintRepository _blueprintRepository;
    private readonly IBlueprintContentFactory _blueprintContentFactory;
    private readonly ICompositionMapper _compositionMapper;
    private readonly ISeedTracker _seedTracker;
    private readonly VideoApplier _videos;
    private readonly GenerationRunner _runner;
    private readonly ILogger _logger;
    private readonly CompositionTranslator _layouts;



    /// <summary>
    /// Initializes a new instance of the <see cref="SectionSeeder"/> class.
    /// </summary>
    /// <param name="contentRepository">The content repository.</param>
    /// <param name="contentLoader">The content loader.</param>
    /// <param name="contentTypeRepository">The content type repository.</param>
    /// <param name="contentGenerationProvider">The content generation provider.</param>
    /// <param name="blueprintRepository">The blueprint repository.</param>
    /// <param name="blueprintContentFactory">The blueprint content factory.</param>
    /// <param name="compositionMapper">The composition mapper.</param>
    /// <param name="seedTracker">The seed tracker.</param>
    /// <param name="videos">The video applier.</param>
    /// <param name="runner">The generation runner.</param>
    /// <param name="logger">The logger.</param>
    public SectionSeeder(
        IContentRepository contentRepository,
        IContentLoader contentLoader,
        IContentTypeRepository contentTypeRepository,
        IContentGenerationProvider contentGenerationProvider,
        IBlueprintRepository blueprintRepository,
        IBlueprintContentFactory blueprintContentFactory,
        ICompositionMapper compositionMapper,
        ISeedTracker seedTracker,
        VideoApplier videos,
        GenerationRunner runner,
        ILogger logger)
    {
        _contentRepository = contentRepository;
        _contentLoader = contentLoader;
        _contentTypeRepository = contentTypeRepository;
        _contentGenerationProvider = contentGenerationProvider;
        _blueprintRepository = blueprintRepository;
        _blueprintContentFactory = blueprintContentFactory;
        _compositionMapper = compositionMapper;
        _seedTracker = seedTracker;
        _videos = videos;
        _runner = runner;
        _logger = logger;
        // The translator is built here from the same collaborators rather than injected, so it
        // shares this seeder's loader, generator, mapper, runner and logger.
        _layouts = new CompositionTranslator(_contentLoader, _contentGenerationProvider, _compositionMapper, _runner, _logger);
    }

    /// <summary>CMS 13: Visual Builder section support is active.</summary>
    public bool SupportsSections => true;

    /// <inheritdoc />
    public IReadOnlyList<BlockDefinition> SharedSectionBlocks(SeedTree tree) =>
        SectionAccess.SectionsOf(tree)
            .Where(section => !typeof(SectionData).IsAssignableFrom(section.Type))
            .Select(section => new BlockDefinition(
                section.Id, section.Type, section.Configure, section.ImageSizes, section.Videos, section.Instance,
                section.ImageProviders))
            .ToList();

    /// <inheritdoc />
    public (int Pages, int Blocks) CountSections(SeedTree tree)
    {
        // Sections whose type derives from SectionData count as blueprints and all others as
        // shared; for example, five sections of which three are SectionData types give (3, 2).
        var blueprints = SectionAccess.SectionsOf(tree).Count(section => typeof(SectionData).IsAssignableFrom(section.Type));
        return (blueprints, SectionAccess.SectionsOf(tree).Count - blueprints);
    }

    /// <inheritdoc />
    public async Task<ISectionSet> SeedBlueprintsAsync(
        SeedTree tree, string seedDefinitionId, string masterLanguage, Guid seedRunId,
        IReadOnlyList<ContentSeederRecord> existingRecords, CancellationToken ct)
    {
        // Section IDs match case-sensitively, and the indexer assignments below let a later
        // definition with a duplicate ID overwrite an earlier one.
        var refs = new Dictionary<string, SectionRef>(StringComparer.Ordinal);

        foreach (var sectionDef in SectionAccess.SectionsOf(tree))
        {
            ct.ThrowIfCancellationRequested();

            // Non-SectionData sections get no blueprint; they are marked non-structural with an
            // empty GUID, and PlaceSectionsAsync resolves them through blockRefs instead.
            if (!typeof(SectionData).IsAssignableFrom(sectionDef.Type))
            {
                refs[sectionDef.Id] = new SectionRef(sectionDef, false, Guid.Empty);
                continue;
            }

            // The first tracking record with the "SectionBlueprint" type and this section's ID is
            // used; the same pair is written by CreateSectionBlueprintAsync.
            var existing = existingRecords.FirstOrDefault(r =>
                r.ContentType == "SectionBlueprint" && r.BlockDefinitionId == sectionDef.Id);

            // Only a complete record is reused. When there is no record, or the record is partial,
            // the code falls through and creates a fresh blueprint.
            if (existing is { IsPartial: false })
            {
                refs[sectionDef.Id] = new SectionRef(sectionDef, true, existing.ContentGuid);
                _logger.LogDebug("Skipping existing section blueprint {SectionId}.", sectionDef.Id);
                continue;
            }

            // Blueprints are generated in the master language; translated pages get their content
            // later through CopyLayoutToBranchAsync.
            var blueprintId = await CreateSectionBlueprintAsync(
                sectionDef, seedDefinitionId, masterLanguage, seedRunId, ct).ConfigureAwait(false);

            refs[sectionDef.Id] = new SectionRef(sectionDef, true, blueprintId);
        }

        return new SectionSet(refs);
    }

    /// <inheritdoc />
    public async Task PlaceSectionsAsync(
        SeedNode node, ContentReference pageRef,
        IReadOnlyDictionary<string, ContentReference> blockRefs, ISectionSet sectionSet,
        string language, SaveAction pageAction, CancellationToken ct)
    {
        var slots = SectionAccess.SectionsOf(node);
        if (slots.Count == 0)
        {
            return; // nothing to build — leave the page's composition untouched
        }

        // Fails with a cast exception if the set did not come from SeedBlueprintsAsync.
        var refs = Refs(sectionSet);
        // The writable clone is the object that is changed and saved at the end; if the clone is
        // null, the error names the node type.
        var writableExperience = _contentLoader.Get<ExperienceData>(pageRef).CreateWritableClone()
                                 ?? throw new InvalidOperationException($"Node type '{node.Type.Name}' declares Sections but its page is not an ExperienceData.");

        // The composition starts empty, so the only sections it will contain are the slots added
        // below, in slot order.
        var composition = new Composition { ExperienceData = writableExperience };

        foreach (var slot in slots)
        {
            ct.ThrowIfCancellationRequested();

            // An unknown ID aborts the whole page. Because the save happens only after the loop,
            // nothing from earlier slots is stored.
            if (!refs.TryGetValue(slot.SectionId, out var sectionRef))
            {
                throw new InvalidOperationException(
                    $"SectionSlotAssignment references unknown SectionId '{slot.SectionId}'. Ensure this ID is declared in SeedTree.sections.");
            }

            CompositionNode addedNode;
            if (sectionRef.IsStructural)
            {
                // Each structural slot gets its own inline block created from the shared blueprint
                // under this page, so two slots that use the same section get independent blocks.
                // NoAccess skips the access checks on both the blueprint and the destination.
                var createdBlock = await _blueprintContentFactory.CreateInlineBlockAsync(
                    sectionRef.BlueprintId, pageRef,
                    new CreateBlueprintInlineBlockOptions
                    {
                        RequiredBlueprintAccess = AccessLevel.NoAccess,
                        RequiredDestinationAccess = AccessLevel.NoAccess
                    }, ct).ConfigureAwait(false);

                if (createdBlock is not SectionData inlineBlock)
                {
                    throw new InvalidOperationException(
                        $"Section '{slot.SectionId}' resolved to unsupported type '{createdBlock.GetType().Name}'.");
                }

                // The section node is added first and then filled in place with the section's
                // rows, columns and elements.
                var sectionNode = composition.AddSection(inlineBlock, slot.Name);
                await BuildSectionRowsAsync(sectionNode, sectionRef.Definition, language, ct).ConfigureAwait(false);
                addedNode = sectionNode;
            }
            else
            {
                // Shared content must already be in blockRefs under the section's ID; if it is
                // missing, the page fails.
                if (!blockRefs.TryGetValue(slot.SectionId, out var contentReference))
                {
                    throw new InvalidOperationException(
                        $"Section '{slot.SectionId}' has no shared content to reference.");
                }

                var referencedContent = _contentLoader.Get<IContentData>(contentReference);
                if (referencedContent is not BlockData referencedBlockData)
                {
                    throw new InvalidOperationException(
                        $"Section '{slot.SectionId}' resolved to unsupported type '{referencedContent.GetType().Name}'.");
                }

                addedNode = composition.AddComponent(referencedBlockData, slot.Name);
            }

            // Styles are applied only when a template key or settings are given; the settings are
            // copied into a new dictionary.
            if (slot.DisplayTemplateKey != null || slot.DisplaySettings != null)
            {
                addedNode.WithStyles(slot.DisplayTemplateKey, slot.DisplaySettings?.ToDictionary(k => k.Key, v => v.Value));
            }
        }

        // The mapper writes the finished composition onto the writable page. The page is then
        // saved once, with the caller's save action.
        _compositionMapper.Populate(writableExperience, composition);
        _contentRepository.Save(writableExperience, pageAction, AccessLevel.NoAccess);
    }

    /// <inheritdoc />
    public async Task CopyLayoutToBranchAsync(
        SeedNode node, PageData branch, ContentReference masterRef, ISectionSet sectionSet,
        string masterLanguage, string language, CancellationToken ct)
    {
        // Only Experience branches carry a composition; other page types are left untouched.
        if (branch is not ExperienceData experienceBranch)
        {
            return;
        }

        // The plan is built from the node's slot list with the same section refs, so each planned
        // entry matches a slot by position.
        await _layouts.CopyCompositionToBranchAsync(experienceBranch, masterRef, masterLanguage, language, ct,
            PlanSlots(node, Refs(sectionSet))).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task DeleteBlueprintAsync(Guid blueprintId, CancellationToken ct) =>
        _blueprintRepository.DeleteAsync(blueprintId, new DeleteBlueprintOptions { RequiredAccess = AccessLevel.NoAccess }, ct);

    /// <summary>Resolves the seeder-owned section set (only ever created by this seeder).</summary>
    private static IReadOnlyDictionary<string, SectionRef> Refs(ISectionSet sectionSet) => ((SectionSet)sectionSet).Refs;

    /// <summary>
    /// The fixed shape of the page's section slots, planned from the tree: for each structural slot, the
    /// authoring order of its inline element instances; shared (non-structural) slots plan as <c>null</c>.
    /// Each repeating group contributes one element per laid-out column and an explicit row contributes
    /// one per element.
    /// </summary>
    private IReadOnlyList<SectionInstancePlan> PlanSlots(SeedNode node, IReadOnlyDictionary<string, SectionRef> refs) =>
        SectionAccess.SectionsOf(node)
            .Select(slot => refs.TryGetValue(slot.SectionId, out var sectionRef) && sectionRef.IsStructural
                ? new SectionInstancePlan(sectionRef.Definition.Instance, PlanElementInstances(sectionRef.Definition))
                : null!)
            .ToList();

    // =========================================================================
    // Section blueprint creation
    // =========================================================================

    /// <summary>
    /// Creates one shared blueprint per structural section: a <see cref="SectionData"/> instance with
    /// generated content and an empty section composition. Created once per seed run; each page
    /// materialises it as an inline block.
    /// Stores the created blueprint <b>GUID</b> in content_guid (content_id = 0) so
    /// <see cref="PlaceSectionsAsync"/> can resolve the section by its blueprint anchor. The per-page
    /// inline block itself is never tracked.
    /// </summary>
    internal async Task<Guid> CreateSectionBlueprintAsync(
        SectionDefinition sectionDef,
        string seedDefinitionId,
        string language,
        Guid seedRunId,
        CancellationToken ct)
    {
        // Cancellation is checked before anything is created, so a cancelled run leaves no
        // blueprint and no record for this section.
        ct.ThrowIfCancellationRequested();

        // The scope makes the section's instance the active namespace for content generation,
        // images and videos until the method returns.
        using var instanceScope = SeedInstanceScope.Enter(sectionDef.Instance);

        // A missing content type stops the run with a message that names the section's CLR type.
        var contentType = _contentTypeRepository.Load(sectionDef.Type) ?? throw new InvalidOperationException(
            $"ContentSeeder: No content type registered for section type '{sectionDef.Type.FullName}'. Ensure the type has a [ContentType] attribute and the application has initialised.");

        // The cached generic method from ContentRepositoryMethods is closed over the section's
        // runtime type and called with the global block folder, because that type is only known at
        // run time.
        var section = (IContentData)ContentRepositoryMethods.GetDefaultOneParam
            .MakeGenericMethod(sectionDef.Type)
            .Invoke(_contentRepository, [ContentReference.GlobalBlockFolder])!;

        // Generation runs before the configure hook, so the hook can override generated values.
        // The hook gets index 0 because a section is configured only once.
        var contentProperties = ContentProperties.GetContentProperties(sectionDef.Type).ToList();
        await _contentGenerationProvider.PopulateWithImageProvidersAsync(
            section, contentProperties, language, sectionDef.Type, sectionDef.ImageSizes, sectionDef.ImageProviders, ct).ConfigureAwait(false);

        await _videos.ApplyVideosAsync(section, sectionDef.Videos, ct).ConfigureAwait(false);

        sectionDef.Configure?.Invoke(section, 0);

        ((IContent)section).ContentTypeID = contentType.ID;

        // Seed an empty section composition on the blueprint.
        if (section is SectionData seedableSection)
        {
            // The blueprint starts with an empty SectionNode; rows are added only to the per-page
            // inline copies in BuildSectionRowsAsync.
            _compositionMapper.PopulateSection(seedableSection, new SectionNode());
        }

        // The blueprint is named after the section ID and is created without access checks.
        var blueprint = await _blueprintRepository.CreateAsync(section, new CreateBlueprintOptions
        {
            Name = sectionDef.Id,
            RequiredAccess = AccessLevel.NoAccess,
        }, ct).ConfigureAwait(false);

        // The record stores the blueprint GUID with ContentId 0, because a blueprint has no
        // content ID. SeedBlueprintsAsync matches this record on later runs by the
        // "SectionBlueprint" type and the section ID.
        var seederRecord = new ContentSeederRecord
        {
            Id = Guid.NewGuid(),
            SeedDefinitionId = seedDefinitionId,
            BlockDefinitionId = sectionDef.Id,
            ContentGuid = blueprint.ID,
            ContentId = 0,
            ContentType = "SectionBlueprint",
            Language = language,
            CreatedUtc = DateTime.UtcNow,
            UpdatedUtc = DateTime.UtcNow,
            SeedRunId = seedRunId,
            IsPartial = false,
        };

        // The record is written only after the blueprint exists. A failure before this point
        // leaves no record, so a later run creates the blueprint again.
        await _seedTracker.InsertAsync(seederRecord, ct).ConfigureAwait(false);

        // This GUID becomes the SectionRef's BlueprintId, which PlaceSectionsAsync passes to
        // CreateInlineBlockAsync.
        return blueprint.ID;
    }

    /// <summary>
    /// Builds the fixed layout (<see cref="RowDefinition"/>s — or one block-style
    /// <see cref="RepeatingElementDefinition"/>) into a section's <c>Sections</c> structure: a row per
    /// layout entry, a column per column, and every element generated and added as a nested inline
    /// block <b>inside the shared section component</b>. All per-slot state (overlay instance,
    /// call-position counter, repeating <c>ReuseContent</c>) lives inside the jobs, never on the seeder.
    /// </summary>
    internal async Task BuildSectionRowsAsync(
        SectionNode sectionNode,
        SectionDefinition sectionDef,
        string language,
        CancellationToken ct)
    {
        // The planner adds row and column nodes to the section right away, but only records
        // elements as jobs. The list order is the layout order used by the placement loop.
        var jobs = new List<ElementJob>();
        var planner = new RowPlanner(this, sectionNode, jobs);

        foreach (var row in sectionDef.Rows)
        {
            ct.ThrowIfCancellationRequested();
            // Each row dispatches to the matching Visit overload, either an explicit row or a
            // repeating group.
            row.Accept(planner);
        }

        _logger.LogInformation("Generating {Count} elements for section '{Section}' ({Language}), up to {Parallel} at a time…",
            jobs.Count, sectionDef.Id, language, _runner.Parallelism);

        // The timer measures only the parallel generation phase, for the completion log line.
        var generating = Stopwatch.StartNew();
        // Generate every element's properties (model + images) in parallel, then add the comps in the
        // declared layout order.
        await _runner.RunAsync(jobs.Select(job => (Func<CancellationToken, Task>)(token => PopulateElementAsync(job, language, token))), ct).ConfigureAwait(false);

        _logger.LogInformation("Generated {Count} elements for section '{Section}' in {Seconds:0.0}s.",
            jobs.Count, sectionDef.Id, generating.Elapsed.TotalSeconds);

        // Placement runs one job at a time in plan order. A reuse clone always comes after its
        // first job, so the first job's Element is set by the time the clone is reached.
        foreach (var job in jobs)
        {
            ct.ThrowIfCancellationRequested();
            // Each call creates a temporary blueprint and an inline block, or clones an earlier
            // element; it is not run in parallel.
            var element = await MaterializeInlineElementAsync(job, ct).ConfigureAwait(false);

            // The component node is added to the job's planned column, and its styles are applied
            // to the new node.
            CompositionNodes.ApplyStyles(
                CompositionNodes.AddComponentNode(job.Column, element, job.Name),
                job.DisplayTemplateKey, job.DisplaySettings);
        }
    }

    /// <summary>
    /// A planned element: its target column, element type / content type, the already-created source content
    /// (its properties are filled asynchronously by <see cref="PopulateElementAsync"/>), and the overlays
    /// to apply — captured now, at plan time, so the call-position counter is deterministic however
    /// population interleaves.
    /// </summary>
    /// <param name="Instance">The section's namespace, entered while the element is populated.</param>
    /// <param name="ImageProviders">This element's image provider overrides.</param>
    private sealed record ElementJob(
        StructureNode Column,
        System.Type ElementType,
        ContentType ContentType,
        IContentData Source,
        IReadOnlyDictionary<string, (int Width, int Height)>? ImageSizes,
        Action<object, int>? Configure,
        int ConfigureIndex,
        string? Name,
        string? DisplayTemplateKey,
        IReadOnlyDictionary<string, string>? DisplaySettings,
        IReadOnlyDictionary<string, VideoSource>? Videos,
        ElementJob? CloneOf = null,
        string? Instance = null,
        IReadOnlyDictionary<string, ImageProvider>? ImageProviders = null)
    {
        /// <summary>
        /// The materialized inline block, set by <see cref="MaterializeInlineElementAsync"/>.
        /// </summary>
        public BlockData? Element { get; set; }
    }

    /// <summary>
    /// Builds one job at plan time. For a non-clone it loads the content type and creates an empty
    /// source object now, so the parallel phase only fills properties and never touches the
    /// repository's factory method.
    /// </summary>
    private ElementJob NewElementJob(
        StructureNode column,
        Type elementType,
        IReadOnlyDictionary<string, (int Width, int Height)>? imageSizes,
        Action<object, int>? configure,
        int configureIndex,
        string? name,
        string? displayTemplateKey,
        IReadOnlyDictionary<string, string>? displaySettings,
        IReadOnlyDictionary<string, VideoSource>? videos,
        ElementJob? cloneOf = null,
        string? instance = null,
        IReadOnlyDictionary<string, ImageProvider>? imageProviders = null)
    {
        // A clone reuses the first job's ContentType and Source object, but keeps its own column,
        // name, styles, configure index and instance.
        if (cloneOf != null)
        {
            // Cloned repeating instances share the first instance's element instead of generating their own.
            return new ElementJob(column, elementType, cloneOf.ContentType, cloneOf.Source, imageSizes, configure,
                configureIndex, name, displayTemplateKey, displaySettings, videos, cloneOf, instance, imageProviders);
        }

        // The check is the same as for section types; it fails during planning, before any element
        // is generated.
        var contentType = _contentTypeRepository.Load(elementType) ?? throw new InvalidOperationException(
            $"ContentSeeder: No content type registered for element type '{elementType.FullName}'. Ensure the type has a [ContentType] attribute and the application has initialised.");

        // The same reflective factory call is used as for sections, closed over the element's type
        // and given the global block folder.
        var source = (IContentData)ContentRepositoryMethods.GetDefaultOneParam
            .MakeGenericMethod(elementType)
            .Invoke(_contentRepository, [ContentReference.GlobalBlockFolder])!;

        return new ElementJob(column, elementType, contentType, source, imageSizes, configure, configureIndex,
            name, displayTemplateKey, displaySettings, videos, CloneOf: null, instance, imageProviders);
    }

    /// <summary>
    /// Fills one element's own properties (model + image overlays + configure hook) from the generation
    /// provider — isolated, deterministic, and safe to run in parallel. The element is materialised
    /// afterwards, sequentially, when it is placed in its comp.
    /// </summary>
    private async Task PopulateElementAsync(ElementJob job, string language, CancellationToken ct)
    {
        // Clones are skipped so that the shared Source is filled only once, by the first job.
        if (job.CloneOf != null)
        {
            return; // clones share their first instance's element
        }

        // Image overlays, videos and nested content generation resolve their namespace from the scope.
        using var instanceScope = SeedInstanceScope.Enter(job.Instance);

        // Properties are read from the element type, and images are generated under the job's own
        // sizes and provider overrides.
        var properties = ContentProperties.GetContentProperties(job.ElementType).ToList();
        await _contentGenerationProvider.PopulateWithImageProvidersAsync(
            job.Source, properties, language, job.ElementType, job.ImageSizes, job.ImageProviders, ct).ConfigureAwait(false);
        await _videos.ApplyVideosAsync(job.Source, job.Videos, ct).ConfigureAwait(false);
        // The configure hook runs after generation and gets the job's index; for a repeating group
        // that index is the 0-based position across all of its rows.
        job.Configure?.Invoke(job.Source, job.ConfigureIndex);

        ((IContent)job.Source).ContentTypeID = job.ContentType.ID;
    }

    /// <summary>
    /// Materialises one element as its own nested inline block: a seeder-owned blueprint of its populated
    /// content is created, the blueprint becomes an inline block in the global blocks folder, and the
    /// blueprint is deleted once materialised. Runs sequentially, after the parallel population.
    /// </summary>
    private async Task<BlockData> MaterializeInlineElementAsync(ElementJob job, CancellationToken ct)
    {
        // Each clone gets a separate writable copy, so a configure call on one clone does not
        // change the first instance's element.
        static BlockData CloneElement(ElementJob owner) => owner.Element!.CreateWritableClone();

        // If the first job's Element is still unset, execution falls through and materialises the
        // shared Source as a separate block.
        if (job.CloneOf is { Element: not null } owner)
        {
            // Reused instances get a writable clone of the first instance's element.
            var element = CloneElement(owner);
            // The hook runs again on the clone with the clone's own index, so reused content can
            // still vary by position.
            job.Configure?.Invoke(element, job.ConfigureIndex);
            return job.Element = element;
        }

        // A temporary blueprint with a unique name is created from the populated source; the
        // random suffix avoids name clashes between elements of the same type.
        var elementBlueprint = await _blueprintRepository.CreateAsync(job.Source, new CreateBlueprintOptions
        {
            Name = $"element-{job.ElementType.Name}-{Guid.NewGuid():N}",
            RequiredAccess = AccessLevel.NoAccess,
        }, ct).ConfigureAwait(false);

        // The inline block is created in the global blocks folder from the temporary blueprint,
        // without access checks.
        BlockData inlineBlock;
        try
        {
            inlineBlock = await _blueprintContentFactory.CreateInlineBlockAsync(
                elementBlueprint.ID, ContentReference.GlobalBlockFolder,
                new CreateBlueprintInlineBlockOptions
                {
                    RequiredBlueprintAccess = AccessLevel.NoAccess,
                    RequiredDestinationAccess = AccessLevel.NoAccess
                }, ct).ConfigureAwait(false);
        }
        finally
        {
            // The temporary blueprint is deleted once the inline block exists or its creation
            // fails, even on cancellation, so element blueprints are never tracked or left behind.
            await _blueprintRepository.DeleteAsync(elementBlueprint.ID, new DeleteBlueprintOptions { RequiredAccess = AccessLevel.NoAccess }, CancellationToken.None).ConfigureAwait(false);
        }
        // Storing the block on the job lets later clones of this job copy it.
        return job.Element = inlineBlock;
    }

    /// <summary>
    /// Plans the section's nested placeable element instances in declaration (authoring) order. Each
    /// repeating group contributes one element per laid-out column across all its column counts.
    /// </summary>
    internal IReadOnlyList<string> PlanElementInstances(SectionDefinition sectionDef)
    {
        // The list must match the job order that RowPlanner produces, because it describes the
        // same elements for CopyLayoutToBranchAsync.
        var instances = new List<string>();

        foreach (var row in sectionDef.Rows)
        {
            if (row is RowDefinition rowDef)
            {
                // An explicit row adds one entry per element, column by column in declaration
                // order.
                foreach (var column in rowDef.Columns)
                {
                    foreach (var element in column.Elements)
                    {
                        instances.Add(element.Instance);
                    }
                }
            }
            else if (row is RepeatingElementDefinition repeating)
            {
                // A repeating group adds one entry per column for each count from MinColumns to
                // MaxColumns. For example, MinColumns 1 and MaxColumns 3 give 1 + 2 + 3 = 6
                // entries. If MinColumns exceeds MaxColumns, the group adds none.
                for (var count = repeating.MinColumns; count <= repeating.MaxColumns; count++)
                {
                    for (var i = 1; i <= count; i++)
                    {
                        instances.Add(repeating.Instance);
                    }
                }
            }
        }

        // Row types other than these two contribute no entries.
        return instances;
    }

    /// <summary>
    /// A <see cref="ISectionRowSourceVisitor"/> that converts the section tree into the column→element
    /// mapping consumed by <see cref="BuildSectionRowsAsync"/>, recording each element as an
    /// <see cref="ElementJob"/> for the concurrent populate-then-materialise loop.
    /// </summary>
    private sealed class RowPlanner : ISectionRowSourceVisitor
    {
        /// <summary>
        /// The seeder is kept so the planner can call its private NewElementJob.
        /// </summary>
        private readonly SectionSeeder _seeder;
        /// <summary>
        /// All rows planned by this visitor are added directly under this section node.
        /// </summary>
        private readonly SectionNode _sectionNode;
        /// <summary>
        /// The jobs list is shared with BuildSectionRowsAsync, which reads it after every row has
        /// been visited.
        /// </summary>
        private readonly List<ElementJob> _jobs;

        /// <summary>Initializes a new instance of the <see cref="RowPlanner"/> class.</summary>
        /// <param name="seeder">The section seeder.</param>
        /// <param name="sectionNode">The root section node.</param>
        /// <param name="jobs">The list of element jobs being built.</param>
        public RowPlanner(SectionSeeder seeder, SectionNode sectionNode, List<ElementJob> jobs)
        {
            _seeder = seeder;
            _sectionNode = sectionNode;
            _jobs = jobs;
        }

        /// <summary>Plans an explicit row, adding nested rows, columns, and elements to the section.</summary>
        /// <param name="rowDef">The row definition.</param>
        public void Visit(RowDefinition rowDef)
        {
            // The row's styles are applied as soon as it is added, before its columns exist.
            var rowNode = CompositionNodes.AddRowNode(_sectionNode, rowDef.Name);
            CompositionNodes.ApplyStyles(rowNode, rowDef.DisplayTemplateKey, rowDef.DisplaySettings);

            foreach (var column in rowDef.Columns)
            {
                var columnNode = CompositionNodes.AddColumnNode(rowNode, column.Name);
                CompositionNodes.ApplyStyles(columnNode, column.DisplayTemplateKey, column.DisplaySettings);

                foreach (var element in column.Elements)
                {
                    // Explicit elements always use configure index 0 and are never clones, so each
                    // one is generated independently.
                    _jobs.Add(_seeder.NewElementJob(columnNode, element.Type, element.ImageSizes, element.Configure, 0,
                        element.Name, element.DisplayTemplateKey, element.DisplaySettings, element.Videos,
                        instance: element.Instance, imageProviders: element.ImageProviders));
                }
            }
        }

        /// <summary>Plans a repeating element group across all configured column counts.</summary>
        /// <param name="repeating">The repeating element definition.</param>
        public void Visit(RepeatingElementDefinition repeating)
        {
            // The call index runs across every row of the group. For example, MinColumns 2 and
            // MaxColumns 3 give indices 0 to 4 over five columns.
            var callIndex = 0;
            ElementJob? first = null;
            var rowNumber = 0;

            // A repeating group renders one row per laid-out column count, so the section demonstrates
            // every column width rather than a single representative run.
            for (var columnCount = repeating.MinColumns; columnCount <= repeating.MaxColumns; columnCount++)
            {
                // Row numbers start at 1 for each group whatever MinColumns is, so in the example
                // above the names are "Name 1.1", "Name 1.2", "Name 2.1", "Name 2.2" and "Name
                // 2.3".
                rowNumber++;
                // Rows and columns of a repeating group have no names or styles; only the elements
                // carry the group's display settings.
                var rowNode = CompositionNodes.AddRowNode(_sectionNode, null);

                for (var columnNumber = 1; columnNumber <= columnCount; columnNumber++)
                {
                    var columnNode = CompositionNodes.AddColumnNode(rowNode, null);
                    // With no group name, the elements are unnamed.
                    var cloneName = repeating.Name == null ? null : $"{repeating.Name} {rowNumber}.{columnNumber}";

                    // When ReuseContent is set, the first job gets a null cloneOf because first is
                    // still unset, so it is generated normally and every later job becomes its
                    // clone. Without ReuseContent, every column is generated separately.
                    var job = _seeder.NewElementJob(columnNode, repeating.Type, repeating.ImageSizes, repeating.Configure,
                        callIndex++, cloneName, repeating.DisplayTemplateKey, repeating.DisplaySettings,
                        repeating.Videos, repeating.ReuseContent ? first : null, repeating.Instance, repeating.ImageProviders);

                    // Only the first job of the group is recorded, so every clone points at the
                    // same source job.
                    first ??= job;
                    _jobs.Add(job);
                }
            }
        }
    }

    /// <summary>A resolved section: its definition and, for structural sections, its blueprint.</summary>
    /// <param name="Definition">The section definition from the seed tree.</param>
    /// <param name="IsStructural">An inline (structural) section; false means a shared content reference.</param>
    /// <param name="BlueprintId">The section blueprint (structural sections only).</param>
    private sealed record SectionRef(SectionDefinition Definition, bool IsStructural, Guid BlueprintId);

    /// <summary>The seeder-owned section set: CMS 13 section slots resolved to their content.</summary>
    private sealed record SectionSet(IReadOnlyDictionary<string, SectionRef> Refs) : ISectionSet;
}
