/*
 * Turns a requested width and height into a published media asset and returns a handle to it. The
 * image bytes come from the injected image source. SeededMediaWriter writes the asset, chooses the
 * ImageData subtype to create, and deletes a definition's folder during cleanup. A missing image
 * type, an empty image or a failed save each return ContentHandle.Empty, with a logged warning
 * when the type is missing or the save fails, so the caller can skip the image property and carry
 * on. Cancellation during the save is rethrown instead of being logged.
 */
namespace RenleTra.Optimizely.ContentSeeder.Providers.Media;

using EPiServer.Core;

using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Options;

using Microsoft.Extensions.Logging;

/// <summary>
/// Creates real Optimizely media assets for ContentSeeder using the configured image pipeline.
/// </summary>
public sealed class OptimizelyImageContentFactory : IImageContentFactory, IDescribesProvider
{
    private readonly SeededMediaWriter mediaWriter;
    private readonly IImageSource imageSource;
    private readonly ILogger<OptimizelyImageContentFactory> logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="OptimizelyImageContentFactory"/> class.
    /// </summary>
    /// <param name="mediaWriter">Writes media assets into Optimizely's media system.</param>
    /// <param name="imageSource">Selected image source provider.</param>
    /// <param name="logger">Logger for diagnostic messages.</param>
    public OptimizelyImageContentFactory(
        SeededMediaWriter mediaWriter,
        IImageSource imageSource,
        ILogger<OptimizelyImageContentFactory> logger)
    {
        this.mediaWriter = mediaWriter;
        this.imageSource = imageSource;
        this.logger = logger; 
    }

    /// <inheritdoc />
    public ProviderInfo Describe()
    {
        // Uses the image source's own description when the source provides one, otherwise falls
        // back to the runtime class name of the source.
        return (this.imageSource as IDescribesProvider)?.Describe()
            ?? new ProviderInfo(this.imageSource.GetType().Name);
    }

    /// <inheritdoc />
    public Task<ContentHandle> CreateImageAsync(
        int width,
        int height,
        CancellationToken ct = default)
    {
        // Passes a null provider so that both overloads run through one path.
        return this.CreateImageAsync(width, height, provider: null, ct);
    }

    /// <inheritdoc />
    public async Task<ContentHandle> CreateImageAsync(
        int width,
        int height,
        ImageProvider? provider,
        CancellationToken ct = default)
    {
        // Asks the writer for a registered subtype of ImageData and passes no extension, so the
        // first candidate it finds is used; the writer caches this answer.
        var imageType = this.mediaWriter.FindMediaType(typeof(ImageData));
        if (imageType == null)
        {
            this.logger.LogWarning(
                @"ContentSeeder: No ImageData subtype is registered. " +
                "Add a class that extends EPiServer.Core.ImageData with a [ContentType] attribute to enable automatic media asset creation.");

            // Returns before any bytes are fetched, so no image is requested when it could not be
            // stored.
            return ContentHandle.Empty;
        }

        var image = await this.imageSource
            .GetImageAsync(new ImageRequest(width, height, provider), ct)
            .ConfigureAwait(false);

        // A null image or a zero-length byte array counts as nothing to store.
        if (image == null || image.Bytes.Length == 0)
        {
            return ContentHandle.Empty;
        }

        try
        {
            // The name joins the size, a GUID in N format (32 hex digits, no dashes) and the
            // source's extension, e.g. seed-image-800-600-<32 hex>.jpg when the extension is .jpg,
            // so repeated sizes get distinct names.
            var reference = await this.mediaWriter
                .SaveAsync(
                    imageType,
                    $"seed-image-{width}-{height}-{Guid.NewGuid():N}{image.Extension}",
                    image.Bytes,
                    image.Extension,
                    ct)
                .ConfigureAwait(false);

            return reference.ToHandle();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Rethrows only when the caller's token was cancelled; an OperationCanceledException
            // with an uncancelled token falls to the general handler and is logged.
            throw;
        }
        catch (Exception ex)
        {
            // Logs the failure and returns an empty handle instead of stopping the seeding run.
            this.logger.LogWarning(
                ex,
                "ContentSeeder: Failed to create media asset. Image property will be skipped.");

            return ContentHandle.Empty;
        }
    }

    /// <inheritdoc />
    public Task DeleteSeededImagesAsync(string seedDefinitionId, CancellationToken ct = default)
    {
        // Checks the token once before starting, because the folder delete that follows is
        // synchronous, takes no token and logs its own failures.
        ct.ThrowIfCancellationRequested();

        this.mediaWriter.DeleteFolder(seedDefinitionId);

        return Task.CompletedTask;
    }
}
