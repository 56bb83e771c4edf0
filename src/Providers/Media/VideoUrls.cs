/*
 * Recognises YouTube and Vimeo links in their usual forms (watch, short, embed and player URLs)
 * and gives each one canonical watch URL, so the same film reads the same however it was linked.
 */
using System.Web;

namespace RenleTra.Optimizely.ContentSeeder.Providers.Media;

/// <summary>Parses YouTube and Vimeo links.</summary>
internal static class VideoUrls
{
    /// <summary>
    /// True for a YouTube or Vimeo video link, with <paramref name="video"/>'s watch URL in the form
    /// https://www.youtube.com/watch?v=ID or https://vimeo.com/ID.
    /// </summary>
    internal static bool TryParse(string? url, out VideoLink video)
    {
        video = default;
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            return false;
        }

        var host = uri.Host.ToLowerInvariant();
        host = host.StartsWith("www.", StringComparison.Ordinal) ? host[4..]
            : host.StartsWith("m.", StringComparison.Ordinal) ? host[2..]
            : host;
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);

        if (host is "youtube.com" or "youtube-nocookie.com" or "youtu.be")
        {
            // watch?v=ID, youtu.be/ID, or /embed|shorts|live|v/ID.
            var id = host == "youtu.be" ? segments.FirstOrDefault()
                : segments is ["watch"] ? HttpUtility.ParseQueryString(uri.Query)["v"]
                : segments is ["embed" or "shorts" or "live" or "v", var s, ..] ? s
                : null;
            if (id is not { Length: 11 } || !id.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-'))
            {
                return false;
            }

            video = new VideoLink("https://www.youtube.com/watch?v=" + id);
            return true;
        }

        if (host is "vimeo.com" or "player.vimeo.com")
        {
            // vimeo.com/ID, vimeo.com/channels/NAME/ID, player.vimeo.com/video/ID: the numeric segment.
            var id = segments.LastOrDefault(s => s.All(char.IsAsciiDigit));
            if (id is null)
            {
                return false;
            }

            video = new VideoLink("https://vimeo.com/" + id);
            return true;
        }

        return false;
    }
}

/// <summary>A recognised video: its canonical watch URL.</summary>
internal readonly record struct VideoLink(string WatchUrl);
