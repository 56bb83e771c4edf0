/*
 * Deletes seeded content listed in the tracker for one definition ID, or for every registered
 * definition when none is given. Records are gathered per definition and handled in a fixed order:
 * blocks and section instances, then pages newest first, then per-definition block folders that
 * are now empty, then blueprints. After that the tracking records are cleared and seeded images
 * are removed. Each failed deletion of one item is logged and skipped, and cancellation is checked
 * between items.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.Security;
using Microsoft.Extensions.Logging;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Definitions;
using RenleTra.Optimizely.ContentSeeder.Options;
using RenleTra.Optimizely.ContentSeeder.Providers.Media;

namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

/// <summary>Deletes all seeded content (blocks, pages, blueprints) for a definition or for all definitions.</summary>
internal sealed class ContentDeleter
{
    private readonly IContentRepository _contentRepository;
    private readonly IContentLoader _contentLoader;
    private readonly ISectionSeeder _sections;
    private readonly ISeedTracker _seedTracker;
    private readonly IImageContentFactory _imageContentFactory;
    private readonly IEnumerable<ISeedDefinition> _seedDefinitions;
    private readonly SeededFolders _folders;
    private readonly ContentSeederOptions _options;
    private readonly ILogger _logger;

    public ContentDeleter(
        IContentRepository contentRepository,
        IContentLoader contentLoader,
        ISectionSeeder sections,
        ISeedTracker seedTracker,
        IImageContentFactory imageContentFactory,
        IEnumerable<ISeedDefinition> seedDefinitions,
        SeededFolders folders,
        ContentSeederOptions options,
        ILogger logger)
    {
        _contentRepository = contentRepository;
        _contentLoader = contentLoader;
        _sections = sections;
        _seedTracker = seedTracker;
        _imageContentFactory = imageContentFactory;
        _seedDefinitions = seedDefinitions;
        _folders = folders;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// With a null ID, content is gathered only for definitions registered now, while the tracker
    /// is then cleared entirely.
    /// </summary>
    public async Task DeleteAllAsync(string? definitionId, CancellationToken ct = default)
    {
        _logger.LogInformation(
            definitionId is null ? "Deleting all seeded content." : "Deleting seeded content for '{DefinitionId}'.",
            definitionId);

        IReadOnlyList<string> definitionIds = definitionId is not null
            ? [definitionId]
            : _seedDefinitions.Select(d => d.Id).ToList();

        var allRecords = await GetRecordsAsync(definitionIds, ct).ConfigureAwait(false);

        // Records are split by their ContentType text; a value other than these four is not
        // deleted here but is still cleared from the tracker.
        var blocks = allRecords.Where(r => r.ContentType is "Block" or "SectionInstance").ToList();
        var pages = allRecords.Where(r => r.ContentType == "Page").ToList();
        var blueprints = allRecords.Where(r => r.ContentType == "SectionBlueprint").ToList();

        foreach (var row in blocks)
        {
            ct.ThrowIfCancellationRequested();
            // Language-branch records carry the master's content ID, so several rows can name one
            // item. After the first delete removes it, later attempts can fail and are only
            // logged.
            DeleteContent(row.ContentId);
        }

        // Pages go in reverse creation order, so a page created after another is deleted before
        // it.
        foreach (var row in pages.OrderByDescending(r => r.CreatedUtc))
        {
            ct.ThrowIfCancellationRequested();
            DeleteContent(row.ContentId);
        }

        foreach (var id in definitionIds)
        {
            // Runs after the blocks are deleted so the folder can be empty. A folder that still
            // has children is kept.
            DeleteEmptyBlockFolder(id);
        }

        foreach (var row in blueprints)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Blueprints are identified by ContentGuid, not by ContentId.
                await _sections.DeleteBlueprintAsync(row.ContentGuid, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete blueprint {BlueprintId}. It may have already been deleted.", row.ContentGuid);
            }
        }

        // The tracker is cleared even when some deletions above failed, so records for content
        // that still exists are removed too.
        if (definitionId is null)
        {
            await _seedTracker.TruncateAsync(ct).ConfigureAwait(false);
        }
        else
        {
            await _seedTracker.DeleteDefinitionAsync(definitionId, ct).ConfigureAwait(false);
        }

        // definitionId is passed on unchanged, null included.
        await _imageContentFactory.DeleteSeededImagesAsync(definitionId, ct).ConfigureAwait(false);

        // The counts are numbers of tracking records, not of successful deletions.
        _logger.LogInformation("Deleted {BlockCount} blocks and {PageCount} pages{Scope}.", blocks.Count, pages.Count, definitionId is null ? string.Empty : $" for '{definitionId}'");
    }

    private void DeleteEmptyBlockFolder(string definitionId)
    {
        var relativePath = SeededFolders.OwnerPath(_options.SeededBlocksFolder, definitionId);
        try
        {
            var blockFolder = _folders.Find(ContentReference.GlobalBlockFolder, relativePath);
            // A missing folder can come back as null or as an empty reference; either one ends the
            // method quietly.
            if (blockFolder is null || ContentReference.IsNullOrEmpty(blockFolder))
            {
                return;
            }

            if (_contentLoader.GetChildren<IContent>(blockFolder).Any())
            {
                _logger.LogInformation("Seeded blocks folder '{Folder}' still has content and was kept.", relativePath);
                return;
            }

            // Clear is called only after a folder was actually deleted.
            _contentRepository.Delete(blockFolder, true, AccessLevel.NoAccess);
            _folders.Clear();
            _logger.LogInformation("Deleted empty seeded blocks folder '{Folder}'.", relativePath);
        }
        catch (Exception ex)
        {
            // A failure here is logged and does not stop the blueprint and tracker steps.
            _logger.LogWarning(ex, "Failed to delete seeded blocks folder '{Folder}'. It may need manual cleanup.", relativePath);
        }
    }

    private void DeleteContent(int contentId)
    {
        try
        {
            _contentRepository.Delete(new ContentReference(contentId), true, AccessLevel.NoAccess);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete content with ID {ContentId}. It may have already been deleted.", contentId);
        }
    }

    /// <summary>
    /// Concatenates records in definition order; a repeated ID would fetch its records twice.
    /// </summary>
    private async Task<IReadOnlyList<ContentSeederRecord>> GetRecordsAsync(IEnumerable<string> definitionIds, CancellationToken ct)
    {
        var allRecords = new List<ContentSeederRecord>();
        foreach (var id in definitionIds)
        {
            ct.ThrowIfCancellationRequested();
            var definitionRecords = await _seedTracker.GetByDefinitionAsync(id, ct).ConfigureAwait(false);
            allRecords.AddRange(definitionRecords);
        }
        return allRecords;
    }
}
