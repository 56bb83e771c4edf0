/*
 * Sets a content item's video properties from the videos the definition names. For each property
 * name the video provider picks a video: a string property gets its watch URL, a ContentReference
 * property the stored file, and a sibling string property named "{name}Title" gets the video's
 * title when the provider knows it. A name without a writable property, or a video that does not
 * fit the property, is logged and skipped. The static helpers carry videos over to language
 * versions, where generation or translation would otherwise overwrite them.
 */
using System.Reflection;
using EPiServer.Core;
using Microsoft.Extensions.Logging;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Options;
using RenleTra.Optimizely.ContentSeeder.Providers.Media;

namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

/// <summary>Applies resolved videos to seeded content.</summary>
internal sealed class VideoApplier(IVideoProvider videoProvider, ILogger logger)
{
    private const string TitleSuffix = "Title";

    /// <summary>Sets each named video property of <paramref name="content"/>, and its title property.</summary>
    internal async Task ApplyVideosAsync(object content, IReadOnlyDictionary<string, VideoSource>? videos, CancellationToken ct)
    {
        if (videos is null)
        {
            return;
        }

        foreach (var (name, source) in videos)
        {
            var property = Writable(content, name);
            if (property is null)
            {
                logger.LogWarning("ContentSeeder: {Type} has no writable property {Property} for a video; skipped.",
                    content.GetType().Name, name);
                continue;
            }

            // Null: the provider found nothing and has logged why.
            var video = await videoProvider.ResolveAsync(source, ct).ConfigureAwait(false);
            if (video is null)
            {
                continue;
            }

            if (property.PropertyType == typeof(string) && video.Url is not null)
            {
                property.SetValue(content, video.Url);
            }
            else if (property.PropertyType == typeof(ContentReference) && !video.ContentHandle.IsEmpty)
            {
                property.SetValue(content, video.ContentHandle.ToReference());
            }
            else
            {
                logger.LogWarning("ContentSeeder: The video chosen from {Source} does not fit {Property} ({PropertyType}); skipped.",
                    source.Describe(), name, property.PropertyType.Name);
                continue;
            }

            if (video.Title is not null && Writable(content, name + TitleSuffix) is { } title && title.PropertyType == typeof(string))
            {
                title.SetValue(content, video.Title);
            }
        }
    }

    /// <summary>
    /// Copies each video property and its title from the master onto a language branch, so the
    /// branch shows the master's video under the master's title.
    /// </summary>
    internal static void CopyVideos(object master, object branch, IReadOnlyDictionary<string, VideoSource> videos)
    {
        foreach (var name in videos.Keys)
        {
            Copy(master, branch, name);
            Copy(master, branch, name + TitleSuffix);
        }
    }

    /// <summary>
    /// Copies the videos of <paramref name="source"/> onto <paramref name="target"/>, with their
    /// titles: string properties holding a YouTube or Vimeo link, and ContentReference properties
    /// whose name contains "Video".
    /// </summary>
    internal static void PreserveVideos(object source, object target)
    {
        foreach (var property in ContentProperties.GetContentProperties(source.GetType()))
        {
            var isVideo = property.PropertyType == typeof(string)
                ? VideoUrls.TryParse(property.GetValue(source) as string, out _)
                : property.PropertyType == typeof(ContentReference)
                  && property.Name.Contains("Video", StringComparison.OrdinalIgnoreCase);
            if (isVideo)
            {
                Copy(source, target, property.Name);
                Copy(source, target, property.Name + TitleSuffix);
            }
        }
    }

    private static void Copy(object from, object to, string name)
    {
        if (Writable(to, name) is { } property
            && from.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public) is { CanRead: true } read
            && property.PropertyType.IsAssignableFrom(read.PropertyType))
        {
            property.SetValue(to, read.GetValue(from));
        }
    }

    private static PropertyInfo? Writable(object content, string name)
        => content.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public) is { CanWrite: true } property
            ? property
            : null;
}
