/*
 * Turns a VideoSource into one ResolvedVideo. A sample source gives a reference to a saved media
 * file, and a link list is dealt from directly. Every other kind is handled as a YouTube or Vimeo
 * feed: it first gets a feed URL, and a YouTube "@" handle is looked up on its channel page to get
 * it. The feed is then fetched and parsed through one Lazy task per URL in _feeds. That result, or
 * the source's fallback links when it is empty, goes to Pick, which deals from a queue per key
 * under _bagLock so every caller shares one shuffled rotation. Failures are logged and become
 * null, but cancellation of the caller's token propagates.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using EPiServer.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Definitions;
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Providers.Media;

/// <summary>
/// Chooses a real video per seeded video property. Nothing is invented: the choice comes from a feed someone wrote down
/// (see <see cref="VideoSource"/>), a list of links, or a downloaded sample file.
/// </summary>
/// <remarks>
/// A feed is read once per run and the videos are dealt out in a shuffled rotation, so two blocks in one run
/// never embed the same film when the feed has more than one. A feed that cannot be read is remembered as
/// unavailable for the run, and the property falls back to the source's own fallback list rather than guessing.
/// </remarks>
public sealed class VideoProvider(
    IHttpClientFactory httpClientFactory, SeededMediaWriter mediaWriter,
    IOptions<ContentSeederOptions> options, ILogger<VideoProvider> logger)
    : IVideoProvider
{
    /// <summary>
    /// The downloaded sample is saved under this name, and CreateSampleAsync looks this name up
    /// first, so an existing file with it is reused instead of downloaded again.
    /// </summary>
    private const string SampleName = "seed-video.mp4";
    /// <summary>
    /// Limits the handle lookup and the feed read, each of which links it with the caller's token;
    /// the sample download uses the caller's token alone.
    /// </summary>
    private static readonly TimeSpan _feedTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Atom namespace, which holds the entry and title elements of YouTube feeds.
    /// </summary>
    private static readonly XNamespace _atom = "http://www.w3.org/2005/Atom";
    /// <summary>
    /// YouTube's own namespace, which holds the videoId element of each entry.
    /// </summary>
    private static readonly XNamespace _yt = "http://www.youtube.com/xml/schemas/2015";

    // One read and one sample per run, shared by every seeder that asks.
    private readonly ConcurrentDictionary<string, Lazy<Task<IReadOnlyList<FeedVideo>>>> _feeds
        = new();

    /// <summary>
    /// Keyed by download URL. The Lazy wrapper makes concurrent callers for one URL await the same
    /// task, so the file is fetched and saved once and a null result stays cached too.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<ContentReference?>>> _samples
        = new();

    // The list to deal from per feed. Touched under _bagLock so a rotation is shared between seeders and a video
    // is not dealt twice.
    private readonly Dictionary<string, Queue<FeedVideo>> _bags = [];
    private readonly object _bagLock = new();

    // A YouTube handle's creator id, looked up once per run and shared by every seeder that asks.
    private readonly ConcurrentDictionary<string, Lazy<Task<string?>>> _handles = new(StringComparer.OrdinalIgnoreCase);

    public async Task<ResolvedVideo?> ResolveAsync(VideoSource source, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        try
        {
            // A link list's rotation key joins all its links, so ["a","b"] gives "list:a|b" and
            // sources with the same links in the same order share one rotation.
            return source.Kind switch
            {
                VideoSourceKind.Sample => await ResolveSampleAsync(source, ct).ConfigureAwait(false),
                VideoSourceKind.Links => Pick(
                    "list:" + string.Join('|', source.Links), source.Links.Select(ToVideo).ToList()),
                _ => await ResolveFeedAsync(source, ct).ConfigureAwait(false),
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of ct propagates; an OperationCanceledException from anything else
            // falls to the handler below.
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex,
                "ContentSeeder: Could not choose a video for {Source}. The property is left as it was.",
                source.Describe());
            // Null tells the caller that no video was chosen.
            return null;
        }
    }

    private async Task<ResolvedVideo?> ResolveFeedAsync(VideoSource source, CancellationToken ct)
    {
        // A channel named with "@" is not its creator id, so look the id up before reading the feed.
        string? feedUrl = await ResolveFeedUrlAsync(source, ct).ConfigureAwait(false);

        // A null feed URL means the handle lookup failed, so nothing is read. The first caller for
        // a URL starts ReadFeedAsync and later callers await that same task.
        IReadOnlyList<FeedVideo> videos = feedUrl is null
            ? []
            : await (_feeds.GetOrAdd(feedUrl,
                    url => new Lazy<Task<IReadOnlyList<FeedVideo>>>(() => ReadFeedAsync(source, url, ct))).Value)
                .ConfigureAwait(false);

        // Fallback links are used only when the feed gave nothing; they are never mixed with feed
        // videos.
        if (videos.Count == 0 && source.Fallback.Count > 0)
        {
            videos = source.Fallback.Select(ToVideo).ToList();
        }

        // Sources naming the same feed share one rotation; without a URL, the key comes from
        // source.Describe().
        return Pick(feedUrl ?? source.Describe(), videos);
    }

    // A channel named with "@" is not its creator id: the feed URL needs the "UC…" part, so it is looked up
    // first. A channel id of UC… is used as is.
    private Task<string?> ResolveFeedUrlAsync(VideoSource source, CancellationToken ct)
    {
        // Only a YouTube channel id starting with '@' needs the lookup. Any other kind goes
        // straight to FeedUrl, which throws for a kind with no feed, and ResolveAsync then logs it
        // and returns null.
        if (source.Kind != VideoSourceKind.YoutubeChannel || !source.Id.StartsWith('@'))
        {
            return Task.FromResult<string?>(FeedUrl(source));
        }

        // The handle cache ignores case, so "@Name" and "@name" share one lookup, whose warnings
        // name the first caller's fallback list.
        return _handles.GetOrAdd(source.Id,
                handle => new Lazy<Task<string?>>(() => LookUpHandleAsync(handle, source, ct))).Value;
    }

    // YouTube serves every page to a crawler with its consent banner showing, which hides the creator id in the
    // page body, so the consent cookie is sent with the request.
    private async Task<string?> LookUpHandleAsync(string handle, VideoSource source, CancellationToken ct)
    {
        try
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout cancels only the linked source, so its OperationCanceledException fails
            // the ct filter below and is logged as a failed lookup.
            timeout.CancelAfter(_feedTimeout);

            using HttpRequestMessage request = new(
                HttpMethod.Get,
                "https://www.youtube.com/" + Uri.EscapeDataString(handle).Replace("%40", "@"));
            // The URL above escapes the handle and turns the escaped "@" back, so "@my channel"
            // becomes "@my%20channel".
            request.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (compatible; ContentSeeder)");
            request.Headers.TryAddWithoutValidation("Cookie", "CONSENT=YES+1; SOCS=CAI");

            using HttpResponseMessage response = await httpClientFactory.CreateClient("ContentSeeder")
                .SendAsync(request, timeout.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            string html = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);

            // The page embeds the feed address as a JSON "rssUrl" value. Group 1 captures the
            // whole URL only when the id starts with UC, and that URL is used as the feed URL as
            // it stands.
            Match match = Regex.Match(html,
                "\"rssUrl\":\"(https://www\\.youtube\\.com/feeds/videos\\.xml\\?channel_id=UC[A-Za-z0-9_-]+)\"");

            if (match.Success)
            {
                return match.Groups[1].Value;
            }

            logger.LogWarning(
                "ContentSeeder: Could not find the feed for YouTube handle {Handle}{Fallback}. " +
                "Use the channel id (UC…) instead.",
                handle, FallbackNote(source));
            // Null makes ResolveFeedAsync skip the read and use the fallback list, if any.
            return null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _handles.TryRemove(handle, out _);
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex,
                "ContentSeeder: Could not look up YouTube handle {Handle}{Fallback}. " +
                "Use the channel id (UC…) instead.",
                handle, FallbackNote(source));
            return null;
        }
    }

    /// <summary>
    /// Timeouts, HTTP errors and XML that fails to parse all end as an empty list, which
    /// ResolveFeedAsync treats like a feed with no videos.
    /// </summary>
    private async Task<IReadOnlyList<FeedVideo>> ReadFeedAsync(VideoSource source, string feedUrl, CancellationToken ct)
    {
        try
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(_feedTimeout);

            string xml = await httpClientFactory.CreateClient("ContentSeeder")
                .GetStringAsync(feedUrl, timeout.Token).ConfigureAwait(false);

            IReadOnlyList<FeedVideo> videos = Parse(source.Kind, xml);

            if (videos.Count == 0)
            {
                logger.LogWarning("ContentSeeder: The feed {Feed} had no videos{Fallback}.",
                    feedUrl,
                    FallbackNote(source));
            }
            else
            {
                logger.LogDebug("ContentSeeder: Read {Count} videos from {Feed}.", videos.Count, feedUrl);
            }

            return videos;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The cancelled read is not kept, so a later caller reads the feed afresh.
            _feeds.TryRemove(feedUrl, out _);
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex,
                "ContentSeeder: Could not read the feed {Feed}{Fallback}.",
                feedUrl,
                FallbackNote(source));
            return [];
        }
    }

    /// <summary>
    /// Completes warning texts after the feed or handle; two fallbacks, for example, give "; using
    /// the 2 fallback URL(s)".
    /// </summary>
    private static string FallbackNote(VideoSource source) =>
        source.Fallback.Count > 0
            ? $"; using the {source.Fallback.Count} fallback URL(s)"
            : "; the property is left as it was";

    /// <summary>The RSS/Atom feed address for one of the feed kinds; the others have no feed.</summary>
    private static string FeedUrl(VideoSource source) => source.Kind switch
    {
        VideoSourceKind.YoutubeChannel =>
            "https://www.youtube.com/feeds/videos.xml?channel_id=" + Uri.EscapeDataString(source.Id),
        VideoSourceKind.YoutubePlaylist =>
            "https://www.youtube.com/feeds/videos.xml?playlist_id=" + Uri.EscapeDataString(source.Id),
        VideoSourceKind.VimeoChannel =>
            "https://vimeo.com/channels/" + Uri.EscapeDataString(source.Id) + "/videos/rss",
        VideoSourceKind.VimeoUser =>
            "https://vimeo.com/" + Uri.EscapeDataString(source.Id) + "/videos/rss",
        _ => throw new InvalidOperationException($"{source.Kind} has no feed."),
    };

    /// <summary>Reads a RSS/Atom feed into videos, in document order.</summary>
    internal static IReadOnlyList<FeedVideo> Parse(VideoSourceKind kind, string xml)
    {
        // A feed never needs a DTD. Refusing the DOCTYPE and leaving out the resolver keeps the parser from
        // fetching anything, so a forged feed cannot reach the host.
        XmlReaderSettings settings = new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };

        using XmlReader reader = XmlReader.Create(new StringReader(xml), settings);
        // Because DTD processing is prohibited, any DOCTYPE makes Load throw, and ReadFeedAsync
        // turns that into an empty list.
        XDocument document = XDocument.Load(reader);
        List<FeedVideo> videos = [];

        // Only the two YouTube kinds are read as Atom; every other kind that reaches here is read
        // as RSS below.
        if (kind is VideoSourceKind.YoutubeChannel or VideoSourceKind.YoutubePlaylist)
        {
            // YouTube feeds are Atom, with the video id in YouTube's own namespace.
            foreach (XElement entry in document.Descendants(_atom + "entry"))
            {
                string? id = entry.Element(_yt + "videoId")?.Value;

                // Building a watch URL from the id and passing it through VideoUrls.TryParse gives
                // entries the same WatchUrl form that links get. Entries without a videoId, or
                // whose URL is rejected, are skipped.
                if (id != null && VideoUrls.TryParse("https://www.youtube.com/watch?v=" + id, out var video))
                {
                    videos.Add(new FeedVideo(video.WatchUrl, entry.Element(_atom + "title")?.Value));
                }
            }

            return videos;
        }

        // Vimeo feeds are RSS, whose items carry no namespace.
        foreach (XElement item in document.Descendants("item"))
        {
            // Items with no link, or a link TryParse rejects, are dropped; a missing title stays
            // null.
            if (VideoUrls.TryParse(item.Element("link")?.Value, out var video))
            {
                videos.Add(new FeedVideo(video.WatchUrl, item.Element("title")?.Value));
            }
        }

        return videos;
    }

    /// <summary>
    /// A link that TryParse rejects is kept unchanged rather than dropped, so each list or fallback
    /// entry yields one video.
    /// </summary>
    private static FeedVideo ToVideo(string url) =>
        new(VideoUrls.TryParse(url, out var video) ? video.WatchUrl : url, Title: null);

    /// <summary>Hands the next unused video from a shuffled rotation of the feed; refills and reshuffles when used.</summary>
    private ResolvedVideo? Pick(string bagKey, IReadOnlyList<FeedVideo> videos)
    {
        // Returning before the lock means an empty list never creates a bag.
        if (videos.Count == 0)
        {
            return null;
        }

        FeedVideo video;

        lock (_bagLock)
        {
            if (!_bags.TryGetValue(bagKey, out Queue<FeedVideo>? bag))
            {
                _bags[bagKey] = bag = [];
            }

            // A bag is refilled from the list passed in this call. With videos A, B and C, three
            // calls deal each once in shuffled order, and only the fourth starts a new shuffle, so
            // no repeat comes before all three are dealt.
            if (bag.Count == 0)
            {
                // All the videos once, in a new order, before any is repeated.
                foreach (FeedVideo item in videos.OrderBy(_ => Random.Shared.Next()))
                {
                    bag.Enqueue(item);
                }
            }

            video = bag.Dequeue();
        }

        // Feed and link results carry a URL and no content handle.
        return new ResolvedVideo(video.Url, Title: video.Title);
    }

    /// <summary>
    /// A sample-hosted .mp4, or null when it cannot be had. The bytes are downloaded and saved once per run and
    /// every block gets the same file.
    /// </summary>
    private async Task<ResolvedVideo?> ResolveSampleAsync(VideoSource source, CancellationToken ct)
    {
        // The source's first link takes precedence over the configured SampleVideoUrl.
        string? url = source.Links.FirstOrDefault() ?? options.Value.SampleVideoUrl;

        ContentReference? reference = await (_samples.GetOrAdd(url,
                    u => new Lazy<Task<ContentReference?>>(() => CreateSampleAsync(u, ct)))
                .Value)
            .ConfigureAwait(false);

        // A saved file is returned as a content handle with no URL, unlike feed and link results.
        return reference is null ? null : new ResolvedVideo(ContentHandle: reference.ToHandle(), Url: null);
    }

    private async Task<ContentReference?> CreateSampleAsync(string url, CancellationToken ct)
    {
        // Without a media type for VideoData that accepts .mp4, nothing is downloaded, and null is
        // cached for this URL.
        Type? videoType = mediaWriter.FindMediaType(typeof(VideoData), ".mp4");

        if (videoType == null)
        {
            logger.LogWarning(
                "ContentSeeder: No VideoData subtype is registered. Add a class that extends " +
                "EPiServer.Core.VideoData with a [ContentType] attribute to enable seeded video files.");
            return null;
        }

        try
        {
            ContentReference? existing = mediaWriter.FindByName(SampleName);

            // A file already saved under SampleName is returned without downloading.
            if (existing != null && !ContentReference.IsNullOrEmpty(existing))
            {
                return existing;
            }

            byte[] bytes = await httpClientFactory.CreateClient("ContentSeeder")
                .GetByteArrayAsync(url, ct).ConfigureAwait(false);

            if (bytes.Length == 0)
            {
                // An empty download is treated as a failure, so it is logged below and nothing is
                // saved.
                throw new InvalidOperationException("The download was empty.");
            }

            return await mediaWriter.SaveAsync(videoType, SampleName, bytes, ".mp4", ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _samples.TryRemove(url, out _);
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex,
                "ContentSeeder: Could not download or save the sample video from {Url}. Uploaded video " +
                "properties are left empty. Set ContentSeeder:SampleVideoUrl to a reachable .mp4.", url);
            return null;
        }
    }

    internal sealed record FeedVideo(string Url, string? Title);
}
