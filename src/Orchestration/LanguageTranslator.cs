/*
 * Fills a page or block's language branch and reconciles a configure hook's edits on it.
 * PopulateBranchAsync prefers translating from the master language version, which needs the
 * provider to also implement IContentTranslationProvider and the master to load in the master
 * culture. If either condition fails, it falls back to generating fresh values for the language,
 * with image sizes and providers. In both paths video titles come from the master.
 * ConfigureLanguageVersion is separate and static: it runs the hook on a clone and copies back
 * only changed culture-specific values and the name.
 */
using System.Reflection;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAnnotations;
using Microsoft.Extensions.Logging;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Definitions;
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

/// <summary>
/// Population of language branches: translation from the master language version when the provider
/// supports it, otherwise per-language generation.
/// </summary>
internal sealed class LanguageTranslator
{
    private readonly IContentLoader _contentLoader;
    private readonly IContentGenerationProvider _contentGenerationProvider;
    private readonly ILogger _logger;

    public LanguageTranslator(
        IContentLoader contentLoader,
        IContentGenerationProvider contentGenerationProvider,
        ILogger logger)
    {
        _contentLoader = contentLoader;
        _contentGenerationProvider = contentGenerationProvider;
        _logger = logger;
    }

    /// <summary>
    /// Populates a language branch: the master language version translates into the branch when the
    /// provider supports translation and the master resolves, otherwise the provider generates for the
    /// language. Video titles are copied from the master afterwards. Runs inside a language version scope.
    /// </summary>
    internal async Task PopulateBranchAsync(
        object branch,
        ContentReference masterRef,
        string masterLanguage,
        IReadOnlyList<PropertyInfo> props,
        string language,
        Type contentType,
        IReadOnlyDictionary<string, (int Width, int Height)> imageSizes,
        IReadOnlyDictionary<string, VideoSource> videos,
        CancellationToken ct,
        IReadOnlyDictionary<string, ImageProvider>? imageProviders = null)
    {
        // The scope is entered before either path and disposed when the method returns, so it
        // covers the awaited provider calls.
        using var _ = LanguageVersionScope.Enter();
        // The version part of the master reference is dropped so the load is not tied to one saved
        // version; if the master does not resolve in that culture, translation is skipped rather
        // than failed.
        if (_contentGenerationProvider is IContentTranslationProvider translationProvider
            && _contentLoader.TryGet<IContentData>(
                masterRef.ToReferenceWithoutVersion(),
                Cultures.Resolve(masterLanguage, _logger),
                out var master))
        {
            await translationProvider
                .TranslateAsync(master, branch, props, masterLanguage, language, contentType, ct)
                .ConfigureAwait(false);
            VideoApplier.CopyVideos(master, branch, videos);
            return;
        }
        // Only this path uses imageSizes and imageProviders; the translation path ignores them.
        await _contentGenerationProvider
            .PopulateWithImageProvidersAsync(
                branch, props, language, contentType, imageSizes, imageProviders, ct)
            .ConfigureAwait(false);
        // Generated branch: video titles still come from the master when it resolves.
        if (videos.Count > 0
            && _contentLoader.TryGet<IContentData>(
                masterRef.ToReferenceWithoutVersion(),
                Cultures.Resolve(masterLanguage, _logger),
                out var seededMaster))
        {
            // Reached only when videos exist and the master loaded, so a branch without videos
            // never triggers this second load.
            VideoApplier.CopyVideos(seededMaster, branch, videos);
        }
    }

    /// <summary>
    /// Runs the <c>Configure</c> hook on a writable clone of the branch, then copies back onto the branch
    /// every culture-specific property (content areas excepted) and the name that the hook changed.
    /// Does nothing when there is no hook.
    /// </summary>
    internal static void ConfigureLanguageVersion(object branch, Action<object, int>? configure, int index, Type type)
    {
        if (configure is null)
        {
            return;
        }
        // The hook edits the clone, leaving the branch untouched until the comparison below
        // decides what to copy.
        var clone = ((ContentData)branch).CreateWritableClone();
        configure.Invoke(clone, index);

        foreach (var property in ContentProperties.GetContentProperties(type))
        {
            // Properties come from the passed type, not the branch's runtime type; only
            // culture-specific ones are copied back, and content areas never are.
            if (property.GetCustomAttribute<CultureSpecificAttribute>() is null
                || property.PropertyType == typeof(ContentArea))
            {
                continue;
            }
            var configuredValue = property.GetValue(clone);
            var branchValue = property.GetValue(branch);
            // Rich text is compared by its string form, so equal markup held in different
            // XhtmlString instances is left alone; other values use Equals, so if the hook set a
            // string property to "Hi" over "Hello", the clone's value is copied, while identical
            // values are not.
            var differs = configuredValue is XhtmlString x
                ? !string.Equals(x.ToString(), (branchValue as XhtmlString)?.ToString(), StringComparison.Ordinal)
                : !Equals(configuredValue, branchValue);
            if (differs)
            {
                property.SetValue(branch, configuredValue);
            }
        }
        if (clone is IContent configuredContent
            && branch is IContent branchContent
            && !string.Equals(configuredContent.Name, branchContent.Name, StringComparison.Ordinal))
        {
            branchContent.Name = configuredContent.Name;
        }
    }
}
