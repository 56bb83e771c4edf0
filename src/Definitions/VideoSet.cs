/*
 * Video properties and where their videos come from, built fluently.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// <summary>
/// A fluent builder that is also a read-only dictionary from property name to video source, so it
/// can be passed wherever a node's video map is expected; names are compared ordinally, so they are
/// case-sensitive.
/// </summary>
public sealed class VideoSet : IReadOnlyDictionary<string, VideoSource>
{
    private readonly Dictionary<string, VideoSource> _videos = new(StringComparer.Ordinal);

    /// <summary>
    /// Adds or replaces the source for one property and returns this set for chaining; a blank name
    /// or a null source throws before anything is stored, so the set never holds a null source.
    /// </summary>
    public VideoSet Video(string property, VideoSource source)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(property);
        _videos[property] = source ?? throw new ArgumentNullException(nameof(source));
        return this;
    }

    public VideoSource this[string key] => _videos[key];
    public IEnumerable<string> Keys => _videos.Keys;
    public IEnumerable<VideoSource> Values => _videos.Values;
    public int Count => _videos.Count;
    public bool ContainsKey(string key) => _videos.ContainsKey(key);
    public bool TryGetValue(string key, [MaybeNullWhen(false)] out VideoSource value) => _videos.TryGetValue(key, out value);
    public IEnumerator<KeyValuePair<string, VideoSource>> GetEnumerator() => _videos.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
