/*
 * Host-supplied generators that take precedence over the default Bogus property map, keyed by
 * property name. ContentSeederBuilder.ExtendBogusPropertyMap fills them.
 */
using Bogus;

namespace RenleTra.Optimizely.ContentSeeder.Providers.Bogus;

/// <summary>Extra Bogus generators by property name (case-insensitive), consulted before the built-in rules.</summary>
public sealed class BogusGeneratorMapOptions
{
    /// <summary>
    /// A generator's value is assigned as it is; for a rich text property a string is taken as HTML.
    /// </summary>
    public Dictionary<string, Func<Faker, object?>> AdditionalGenerators { get; } = new(StringComparer.OrdinalIgnoreCase);
}
