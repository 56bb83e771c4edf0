/*
 * Creates seeded blocks in the CMS: either a new master block filled with generated content and
 * saved in a per-definition folder under the global block folder, or a language branch of an
 * existing master filled by translation. Both paths load the content type, build the instance by
 * closing a generic repository method over the runtime block type, fill and configure it, then fix
 * its name and content type ID. Each path writes a tracking record marked partial before the save
 * and marks it complete with the saved ID afterwards, so a failed save leaves a partial record
 * behind.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using Microsoft.Extensions.Logging;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Definitions;
using RenleTra.Optimizely.ContentSeeder.Options;
using RenleTra.Optimizely.ContentSeeder.Providers.Media;

namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

/// <summary>Creates seeded block instances and their per-language branches.</summary>
internal sealed class BlockSeeder
{
    private readonly IContentRepository _contentRepository;
    private readonly IContentTypeRepository _contentTypeRepository;
    private readonly IContentGenerationProvider _contentGenerationProvider;
    private readonly ISeedTracker _seedTracker;
    private readonly SaveActions _saves;
    private readonly VideoApplier _videos;
    private readonly LanguageTranslator _translator;
    private readonly SeededFolders _folders;
    private readonly ContentSeederOptions _options;
    private readonly ILogger _logger;

    public BlockSeeder(
        IContentRepository contentRepository,
        IContentTypeRepository contentTypeRepository,
        IContentGenerationProvider contentGenerationProvider,
        ISeedTracker seedTracker,
        SaveActions saves,
        VideoApplier videos,
        LanguageTranslator translator,
        SeededFolders folders,
        ContentSeederOptions options,
        ILogger logger)
    {
        _contentRepository = contentRepository;
        _contentTypeRepository = contentTypeRepository;
        _contentGenerationProvider = contentGenerationProvider;
        _seedTracker = seedTracker;
        _saves = saves;
        _videos = videos;
        _translator = translator;
        _folders = folders;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Adds a translated version of an existing master block: the translator fills only the
    /// language-version properties, working from the master in masterLanguage, and the tracking
    /// record uses the master's content ID.
    /// </summary>
    internal async Task CreateBlockLanguageBranchAsync(BlockDefinition blockDef, ContentReference masterRef, string seedDefinitionId, string masterLanguage, string language, Guid seedRunId, CancellationToken ct, string trackingContentType = "Block")
    {
        ct.ThrowIfCancellationRequested();
        // The scope is held until the method returns, so it covers population, configuration and
        // the save.
        using var _ = SeedInstanceScope.Enter(blockDef.Instance);

        var contentType = _contentTypeRepository.Load(blockDef.Type)
            ?? throw new InvalidOperationException($"ContentSeeder: No content type registered for block type '{blockDef.Type.FullName}'.");

        // The block type is only known at runtime, so the generic repository method is closed over
        // it through reflection before it is invoked.
        var createLanguageBranchMethod = ContentRepositoryMethods.CreateLanguageBranch.MakeGenericMethod(blockDef.Type);
        var branch = (BlockData)createLanguageBranchMethod.Invoke(_contentRepository, [masterRef, Cultures.Resolve(language, _logger)])!;
        if (branch is not IContent branchContent)
        {
            throw new InvalidOperationException($"Language branch for block '{blockDef.Id}' does not implement IContent.");
        }

        var languageProps = ContentProperties.GetLanguageVersionProperties(blockDef.Type);
        await _translator.PopulateBranchAsync(branch, masterRef, masterLanguage, languageProps, language, blockDef.Type, blockDef.ImageSizes, blockDef.Videos, ct, blockDef.ImageProviders).ConfigureAwait(false);
        // The Configure callback gets index 0, the same value the master path passes.
        LanguageTranslator.ConfigureLanguageVersion(branch, blockDef.Configure, 0, blockDef.Type);

        // A blank or whitespace-only name becomes type name plus definition ID, e.g. type
        // TeaserBlock and ID "hero" give "TeaserBlock-hero"; the master path replaces only null or
        // empty names.
        if (string.IsNullOrWhiteSpace(branchContent.Name))
        {
            branchContent.Name = blockDef.Type.Name + "-" + blockDef.Id;
        }
        branchContent.ContentTypeID = contentType.ID;

        // The record is written as partial before the save. If Save throws, it stays partial
        // because MarkCompleteAsync is never reached.
        var trackRecord = new ContentSeederRecord
        {
            Id = Guid.NewGuid(),
            SeedDefinitionId = seedDefinitionId,
            BlockDefinitionId = blockDef.Id,
            ContentGuid = branchContent.ContentGuid,
            ContentId = masterRef.ID,
            ContentType = trackingContentType,
            Language = language,
            CreatedUtc = DateTime.UtcNow,
            UpdatedUtc = DateTime.UtcNow,
            SeedRunId = seedRunId,
            IsPartial = true
        };
        await _seedTracker.InsertAsync(trackRecord, ct).ConfigureAwait(false);
        // AccessLevel.NoAccess makes the save run without an access check for the current user.
        var savedRef = _contentRepository.Save(branchContent, _saves.ActionFor(branchContent, ContentProperties.GetContentProperties(blockDef.Type), $"Block {blockDef.Id} ({language})"), AccessLevel.NoAccess);
        await _seedTracker.MarkCompleteAsync(trackRecord.Id, savedRef.ID, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates a block instance populated with generated content in the seeded blocks folder,
    /// saves it and returns a ContentReference pointing to it.
    /// </summary>
    internal async Task<ContentReference> CreateBlockAsync(BlockDefinition blockDef, string seedDefinitionId, string language, Guid seedRunId, CancellationToken ct, string trackingContentType = "Block")
    {
        // Creates a new master block, saves it and returns its reference. The reference can be
        // passed to CreateBlockLanguageBranchAsync as masterRef.
        ct.ThrowIfCancellationRequested();
        using var _ = SeedInstanceScope.Enter(blockDef.Instance);

        var contentType = _contentTypeRepository.Load(blockDef.Type);
        if (contentType is null)
        {
            throw new InvalidOperationException($"ContentSeeder: No content type registered for block type '{blockDef.Type.FullName}'. Ensure the type has a [ContentType] attribute and the application has initialised.");
        }
        _logger.LogDebug("Creating block {BlockId} with ContentTypeID={ContentTypeId} ({TypeName}).", blockDef.Id, contentType.ID, blockDef.Type.Name);

        // The folder path is built from the configured blocks folder and the seed definition ID,
        // so each definition gets its own folder. ContentDeleter finds the same folder with the
        // same OwnerPath call.
        var blockFolder = _folders.GetOrCreate(ContentReference.GlobalBlockFolder, SeededFolders.OwnerPath(_options.SeededBlocksFolder, seedDefinitionId));

        var getDefaultOneParamMethod = ContentRepositoryMethods.GetDefaultOneParam.MakeGenericMethod(blockDef.Type);
        // GetDefault with the folder as parent gives an unsaved instance that will be saved under
        // that folder.
        var block = (BlockData)getDefaultOneParamMethod.Invoke(_contentRepository, [blockFolder])!;

        _logger.LogDebug("Block instance ContentTypeID after GetDefault: {ContentTypeId}.", (block as IContent)?.ContentTypeID);

        // The property list is materialised once because it is enumerated both for the log message
        // and for population.
        var contentProps = ContentProperties.GetContentProperties(blockDef.Type).ToList();
        _logger.LogDebug("Block {BlockId} GetType={BlockType}, props to populate: [{Props}].",
            blockDef.Id, block.GetType().FullName, string.Join(", ", contentProps.Select(p => p.Name)));
        await _contentGenerationProvider.PopulateWithImageProvidersAsync(block, contentProps, language, blockDef.Type, blockDef.ImageSizes, blockDef.ImageProviders, ct).ConfigureAwait(false);

        // Videos are applied after generated content and before Configure, so the Configure
        // callback sees the final generated values and can override them.
        await _videos.ApplyVideosAsync(block, blockDef.Videos, ct).ConfigureAwait(false);

        blockDef.Configure?.Invoke(block, 0);

        if (block is not IContent blockContent)
        {
            throw new InvalidOperationException($"Block created for '{blockDef.Id}' does not implement IContent.");
        }

        // The content type ID is set from the loaded content type rather than relying on the value
        // GetDefault produced, which is only logged above.
        blockContent.ContentTypeID = contentType.ID;
        if (string.IsNullOrEmpty(blockContent.Name))
        {
            blockContent.Name = blockDef.Type.Name + "-" + blockDef.Id;
        }

        // ContentId is 0 because the block has no ID until it is saved; the ID is filled in after
        // the save.
        var trackRecord = new ContentSeederRecord
        {
            Id = Guid.NewGuid(),
            SeedDefinitionId = seedDefinitionId,
            BlockDefinitionId = blockDef.Id,
            ContentGuid = blockContent.ContentGuid,
            ContentId = 0,
            ContentType = trackingContentType,
            Language = language,
            CreatedUtc = DateTime.UtcNow,
            UpdatedUtc = DateTime.UtcNow,
            SeedRunId = seedRunId,
            IsPartial = true
        };
        await _seedTracker.InsertAsync(trackRecord, ct).ConfigureAwait(false);

        _logger.LogDebug("About to Save block {BlockId}: ContentTypeID={ContentTypeId}, ParentLink={ParentLink}, BlockFolder={BlockFolder}, ContentTypeName={ContentTypeName}.",
            blockDef.Id, blockContent.ContentTypeID, blockContent.ParentLink, blockFolder, contentType.Name);
        var savedRef = _contentRepository.Save(blockContent, _saves.ActionFor(blockContent, ContentProperties.GetContentProperties(blockDef.Type), $"Block {blockDef.Id}"), AccessLevel.NoAccess);
        // The in-memory record is updated as well; the stored record gets the ID through
        // MarkCompleteAsync.
        trackRecord.ContentId = savedRef.ID;
        await _seedTracker.MarkCompleteAsync(trackRecord.Id, savedRef.ID, ct).ConfigureAwait(false);

        return savedRef;
    }
}
