/*
 * Where a seeded video property takes its video from: a sample file, a written list of links, or a
 * YouTube or Vimeo feed with fallback links for when the feed cannot be read.
 */
namespace RenleTra.Optimizely.ContentSeeder.Options;

public enum VideoSourceKind
{
    Sample,
    Links,
    YoutubeChannel,
    YoutubePlaylist,
    VimeoChannel,
    VimeoUser,
}

public sealed class VideoSource
{
    private VideoSource(VideoSourceKind kind, string id, IReadOnlyList<string> links, IReadOnlyList<string> fallback)
    {
        Kind = kind;
        Id = id;
        Links = links;
        Fallback = fallback;
    }

    public VideoSourceKind Kind { get; }

    /// The channel, playlist or user id of a feed; empty for the other kinds.
    public string Id { get; }

    public IReadOnlyList<string> Links { get; }

    /// Links used when a feed yields nothing.
    public IReadOnlyList<string> Fallback { get; }

    /// A sample .mp4, downloaded once; a null url uses ContentSeederOptions.SampleVideoUrl.
    public static VideoSource Sample(string? url = null) =>
        new(VideoSourceKind.Sample, string.Empty, url is null ? [] : [url], []);

    public static VideoSource FromLinks(params string[] links)
    {
        if (links is not { Length: > 0 })
        {
            throw new ArgumentException("At least one link is needed.", nameof(links));
        }

        return new(VideoSourceKind.Links, string.Empty, links, []);
    }

    public static VideoSource YoutubeChannel(string id, params string[] fallback) => Feed(VideoSourceKind.YoutubeChannel, id, fallback);
    public static VideoSource YoutubePlaylist(string id, params string[] fallback) => Feed(VideoSourceKind.YoutubePlaylist, id, fallback);
    public static VideoSource VimeoChannel(string id, params string[] fallback) => Feed(VideoSourceKind.VimeoChannel, id, fallback);
    public static VideoSource VimeoUser(string id, params string[] fallback) => Feed(VideoSourceKind.VimeoUser, id, fallback);

    private static VideoSource Feed(VideoSourceKind kind, string id, string[] fallback)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        return new(kind, id, [], fallback ?? []);
    }

    /// A stable text for fingerprints and log lines, e.g. "YoutubePlaylist:PL1|fallback:a,b".
    public string Describe() => Kind switch
    {
        VideoSourceKind.Sample or VideoSourceKind.Links => Kind + ":" + string.Join(',', Links),
        _ => Kind + ":" + Id + (Fallback.Count > 0 ? "|fallback:" + string.Join(',', Fallback) : string.Empty),
    };
}
