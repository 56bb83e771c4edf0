/*
 * Writes image bytes into the CMS as published media content and later finds or removes them.
 * Assets go under the global assets root, or the global block folder when no site definition is
 * available. The path below it is the configured SeededImagesFolder plus a segment for the active
 * seed definition, resolved through a private SeededFolders instance. FindMediaType picks the
 * media model to create and remembers the answer for each base type and extension. SaveAsync
 * creates the folder chain when needed, creates the model through reflection, writes a blob and
 * publishes it; FindByName and DeleteFolder look the folder up without creating it.
 */
namespace RenleTra.Optimizely.ContentSeeder.Providers.Media;

using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Framework.Blobs;
using EPiServer.Framework.DataAnnotations;
using EPiServer.Web;

using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Options;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using System.Collections.Concurrent;
using System.Linq;

/// <summary>
/// Low-level writer for creating and managing Optimizely media assets.
/// </summary>
public sealed class SeededMediaWriter
{
    private readonly IContentRepository contentRepository;
    private readonly IContentLoader contentLoader;
    private readonly IBlobFactory blobFactory;
    private readonly IContentTypeRepository contentTypeRepository;
    private readonly IOptions<ContentSeederOptions> options;
    private readonly ISeedDefinitionAccessor definitionAccessor;

    /// <summary>
    /// Cache for FindMediaType keyed by base type and preferred extension; a null result is cached
    /// too, so a type registered later is not seen by this instance.
    /// </summary>
    private readonly ConcurrentDictionary<(Type Base, string? Ext), Type?> _mediaTypes = new();
    /// <summary>
    /// Folder resolver owned by this writer; its cache lasts across saves until DeleteFolder clears
    /// it.
    /// </summary>
    private readonly SeededFolders _folders;

    private readonly ILogger<SeededMediaWriter> logger;


    /// <summary>
    /// Initializes a new instance of the <see cref="SeededMediaWriter"/> class.
    /// </summary>
    /// <param name="contentRepository">Content repository used to create media assets.</param>
    /// <param name="contentLoader">Content loader used to inspect seeded media.</param>
    /// <param name="blobFactory">Factory used to create media blobs.</param>
    /// <param name="contentTypeRepository">Repository used to resolve content types.</param>
    /// <param name="options">Content seeder configuration options.</param>
    /// <param name="definitionAccessor">Provides access to the active seed definition.</param>
    /// <param name="logger">Logger for diagnostic messages.</param>
    public SeededMediaWriter(IContentRepository contentRepository, IContentLoader contentLoader, IBlobFactory blobFactory, IContentTypeRepository contentTypeRepository, IOptions<ContentSeederOptions> options, ISeedDefinitionAccessor definitionAccessor, ILogger<SeededMediaWriter> logger)
    {
        this.contentRepository = contentRepository;
        this.contentLoader = contentLoader;
        this.blobFactory = blobFactory;
        this.contentTypeRepository = contentTypeRepository;
        this.options = options;
        this.definitionAccessor = definitionAccessor;
        this.logger = logger;
        // Built here rather than injected, so its folder cache belongs to this writer alone.
        this._folders = new SeededFolders(this.contentRepository, this.contentLoader);
    }

    /// <summary>
    /// Find the first registered, non-abstract media type assignable to
    /// <paramref name="baseType"/> (excluding the base itself).
    ///
    /// If a preferred extension is provided, a registered type that lists it via
    /// <see cref="MediaDescriptorAttribute.ExtensionString"/> is preferred over a
    /// permissive type like BlobMedia that would otherwise catch anything.
    /// </summary>
    public Type? FindMediaType(Type baseType, string? preferredExtension = null)
    {
        // GetOrAdd can run the factory more than once under concurrent calls, but it stores only
        // one result.
        return this._mediaTypes.GetOrAdd((baseType, preferredExtension), key =>
        {
            // Candidates are model types assignable to the base, excluding the base itself, in the
            // order List returns them.
            var candidates = this.contentTypeRepository.List()
                .Select(ct => ct.ModelType)
                .Where(t => t != null
                    && key.Base.IsAssignableFrom(t)
                    && t != key.Base)
                .ToList();

            if (key.Ext != null)
            {
                // An extension match wins; e.g. for .png, a type whose ExtensionString is
                // "jpg,png" is chosen over an earlier type that lists no extensions.
                var match = candidates.FirstOrDefault(t => ListsExtension(t!, key.Ext));
                if (match != null) return match;
            }

            // With no extension, or no match, returns the first candidate, or null when nothing
            // derives from the base.
            return candidates.FirstOrDefault();
        });
    }

    /// <summary>
    /// Save <paramref name="bytes"/> as a new media asset of type <paramref name="mediaType"/>
    /// under the cached seed folder, and return its <see cref="ContentReference"/>.
    /// </summary>
    public async Task<ContentReference> SaveAsync(
        Type mediaType,
        string name,
        byte[] bytes,
        string extension,
        CancellationToken ct = default)
    {
        // Resolves or creates the owner folder first, so the parent exists before GetDefault is
        // called with it.
        var folder = GetOrCreateSeededFolder(this.CurrentOwner);

        // The media type is known only at runtime, so the generic GetDefault overload with one
        // parameter is found by reflection and closed over that type.
        var method = typeof(IContentRepository)
            .GetMethods()
            .First(m =>
                m.Name == "GetDefault" &&
                m.IsGenericMethodDefinition &&
                m.GetParameters() is { Length: 1 })
            .MakeGenericMethod(mediaType);

        // The result is cast to MediaData so that its blob container and BinaryData can be
        // reached.
        var media = (MediaData)method.Invoke(this.contentRepository, [folder])!;

        if (media is not IContent content)
        {
            throw new InvalidOperationException(
                $"ContentSeeder: GetDefault returned a type that does not implement IContent for '{mediaType.FullName}'.");
        }
        content.Name = name;

        // The blob is created in the asset's own binary data container with the given extension
        // and is filled before it is assigned.
        var blob = this.blobFactory.CreateBlob(media.BinaryDataContainer, extension);
        // Disposing the stream finishes the write before the blob is attached to the media.
        await using (var blobStream = blob.OpenWrite())
        {
            await blobStream.WriteAsync(bytes, ct).ConfigureAwait(false);
        }

        media.BinaryData = blob;

        // Sets the content type ID only when the repository can load the model type; otherwise the
        // value from GetDefault stays.
        var contentType = this.contentTypeRepository.Load(mediaType);
        if (contentType != null)
        {
            content.ContentTypeID = contentType.ID;
        }

        // Publishes with access checks skipped and returns the new asset's reference.
        var saved = this.contentRepository.Save(
            content,
            SaveAction.Publish,
            EPiServer.Security.AccessLevel.NoAccess);

        this.logger.LogDebug(
            "ContentSeeder: Created media asset '{Name}' (ContentId={ContentId}).",
            name,
            saved.ID);

        return saved;
    }

    /// <summary>
    /// Find the content reference of a media asset by (case-insensitive) name under the
    /// seed folder. Returns null if not present.
    /// </summary>
    public ContentReference? FindByName(string name)
    {
        // Looks in the active definition's folder without creating it; if there is no folder,
        // there is no match.
        var folder = this.FindSeededFolder(this.CurrentOwner);
        if (folder == null)
        {
            return null;
        }

        // Searches only direct children and returns the first name that matches without regard to
        // case.
        var match = this.contentLoader
            .GetChildren<MediaData>(folder)
            .OfType<IContent>()
            .FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

        return match?.ContentLink;
    }

    /// <summary>
    /// Delete the seed folder tree for the given seed definition.
    /// </summary>
    public void DeleteFolder(string seedDefinitionId)
    {
        // The path is computed before the try so that both the success and the failure log
        // messages can include it.
        var path = this.FolderPath(seedDefinitionId);

        try
        {
            // Deletes only a folder that exists, together with its descendants, and skips access
            // checks.
            var folder = this.FindSeededFolder(seedDefinitionId);
            if (folder != null && !ContentReference.IsNullOrEmpty(folder))
            {
                this.contentRepository.Delete(folder, true, EPiServer.Security.AccessLevel.NoAccess);
                this.logger.LogInformation("ContentSeeder: Deleted seeded images folder '{Folder}'.", path);
            }
        }
        catch (Exception ex)
        {
            this.logger.LogWarning(
                ex,
                "ContentSeeder: Failed to delete seeded images folder '{Folder}'. It may need manual cleanup.",
                path);
        }
        finally
        {
            // Clears the cache whether or not the delete succeeded, since cached references may
            // now point at deleted folders.
            this._folders.Clear();
        }
    }

    /// <summary>
    /// Null when no definition is active, which places assets directly under the base path.
    /// </summary>
    private string? CurrentOwner => this.definitionAccessor.Current?.Id;

    private string FolderPath(string? seedDefinitionId)
    {
        return SeededFolders.OwnerPath(this.options.Value.SeededImagesFolder, seedDefinitionId);
    }

    /// <summary>
    /// Falls back to the global block folder when there is no current system definition.
    /// </summary>
    private static ContentReference MediaRoot =>
        SystemDefinition.Current?.GlobalAssetsRoot ?? ContentReference.GlobalBlockFolder;

    private ContentReference GetOrCreateSeededFolder(string? seedDefinitionId)
    {
        return this._folders.GetOrCreate(MediaRoot, this.FolderPath(seedDefinitionId));
    }

    private ContentReference? FindSeededFolder(string? seedDefinitionId)
    {
        return this._folders.Find(MediaRoot, this.FolderPath(seedDefinitionId));
    }

    private static bool ListsExtension(Type type, string extension)
    {
        var attributes = type.GetCustomAttributes(typeof(MediaDescriptorAttribute), inherit: true)
                             .OfType<MediaDescriptorAttribute>();

        // Reads ExtensionString as a comma-separated list and compares it without case against the
        // argument with its leading dot removed, e.g. "jpg, png" lists ".PNG".
        return attributes.Any(a => (a.ExtensionString ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Contains(extension.TrimStart('.'), StringComparer.OrdinalIgnoreCase));
    }
}
