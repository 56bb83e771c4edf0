/*
 * Named rule sets a definition holds per content type. A node, block or section names one through
 * its instance; while it is generated, SeedInstanceScope carries that name to the provider.
 */
using Bogus;

namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

public sealed class SeedGenerators
{
    private readonly Dictionary<(Type Type, string Instance), Dictionary<string, Func<Faker, object?>>> _sets = [];

    /// Adds, or extends, the rule set <paramref name="instance"/> for <typeparamref name="T"/>: property name → generator.
    public SeedGenerators ForContentType<T>(string instance, Action<Dictionary<string, Func<Faker, object?>>> configure)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(instance);
        ArgumentNullException.ThrowIfNull(configure);
        var key = (typeof(T), instance.Trim());
        if (!_sets.TryGetValue(key, out var set))
        {
            _sets[key] = set = new Dictionary<string, Func<Faker, object?>>(StringComparer.Ordinal);
        }

        configure(set);
        return this;
    }

    public bool HasInstance(Type type, string instance) => _sets.ContainsKey((type, instance));

    /// The generators of a rule set, or null when there is no such set.
    public IReadOnlyDictionary<string, Func<Faker, object?>>? Find(Type type, string? instance) =>
        instance is not null && _sets.TryGetValue((type, instance), out var set) ? set : null;
}

/// Named writing briefs per content type, for definitions aimed at an AI text provider.
public sealed class WritingBrief
{
    private readonly Dictionary<(Type Type, string Instance), string> _briefs = [];

    public WritingBrief ForContentType<T>(string instance, string brief)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(instance);
        _briefs[(typeof(T), instance.Trim())] = brief;
        return this;
    }

    public bool HasInstance(Type type, string instance) => _briefs.ContainsKey((type, instance));
}
