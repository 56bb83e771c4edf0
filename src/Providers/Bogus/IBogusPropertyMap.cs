/*
 * Decides which Bogus value a property gets, from its name and type.
 */
using System.Reflection;
using Bogus;

namespace RenleTra.Optimizely.ContentSeeder.Providers.Bogus;

/// <summary>Maps a content property to a generated value.</summary>
public interface IBogusPropertyMap
{
    /// <summary>
    /// Generates a value for <paramref name="property"/>. For rich text (<paramref name="isRichText"/>)
    /// the value is an HTML string. Returns false when the map has nothing for the property.
    /// </summary>
    bool TryGenerate(PropertyInfo property, bool isRichText, Faker faker, out object? value);
}
