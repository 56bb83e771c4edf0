/*
 * Image properties and their sizes, built fluently; an entry may also name the provider that draws
 * it. Merge pulls those providers out again so definitions keep them beside their sizes.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Definitions;

public sealed class ImageSet : IReadOnlyDictionary<string, (int Width, int Height)>
{
    private readonly Dictionary<string, (int Width, int Height)> _sizes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ImageProvider> _providers = new(StringComparer.Ordinal);

    /// Adds, or replaces, the size of one image property.
    public ImageSet Image(string property, int width, int height, ImageProvider? provider = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(property);
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        _sizes[property] = (width, height);
        if (provider is { } chosen)
        {
            _providers[property] = chosen;
        }
        else
        {
            _providers.Remove(property);
        }

        return this;
    }

    /// The providers carried by an ImageSet, overlaid by the explicit entries; null when there are none.
    internal static IReadOnlyDictionary<string, ImageProvider>? Merge(
        IReadOnlyDictionary<string, (int Width, int Height)>? sizes,
        IReadOnlyDictionary<string, ImageProvider>? providers)
    {
        var merged = new Dictionary<string, ImageProvider>(StringComparer.Ordinal);
        if (sizes is ImageSet set)
        {
            foreach (var (property, provider) in set._providers)
            {
                merged[property] = provider;
            }
        }

        foreach (var (property, provider) in providers ?? new Dictionary<string, ImageProvider>())
        {
            merged[property] = provider;
        }

        return merged.Count == 0 ? null : merged;
    }

    public (int Width, int Height) this[string key] => _sizes[key];
    public IEnumerable<string> Keys => _sizes.Keys;
    public IEnumerable<(int Width, int Height)> Values => _sizes.Values;
    public int Count => _sizes.Count;
    public bool ContainsKey(string key) => _sizes.ContainsKey(key);

    public bool TryGetValue(string key, [MaybeNullWhen(false)] out (int Width, int Height) value) =>
        _sizes.TryGetValue(key, out value);

    public IEnumerator<KeyValuePair<string, (int Width, int Height)>> GetEnumerator() => _sizes.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
