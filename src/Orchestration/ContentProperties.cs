/*
 * Selects, by reflection on a type alone, which properties of a page or block the seeder fills and
 * which of those vary by language. A name set built once from the base content types' properties
 * filters out platform properties. The language filter then narrows that list to properties marked
 * culture-specific or typed as a block that has one.
 */
using System.Reflection;
using EPiServer.Core;
using EPiServer.DataAnnotations;

namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

/// <summary>
/// Reflection helpers for walking the content properties of seeded blocks and pages.
/// </summary>
internal static class ContentProperties
{
    // System-managed plumbing — never candidates for generation or translation: the properties declared
    // across the content hierarchy (IContent, ContentData, PageData, BlockData) plus Layout and
    // UnstructuredData. Skipped by name, so no instance is needed.
    private static readonly IReadOnlySet<string> _skipPropertyNames = typeof(IContent).GetProperties()
        .Concat(typeof(ContentData).GetProperties())
        .Concat(typeof(PageData).GetProperties())
        .Concat(typeof(BlockData).GetProperties())
        .Select(p => p.Name)
        .Concat(["Layout", "UnstructuredData"])
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>Content properties the generator should populate: public writable instance properties,
    /// minus system-managed ones. Works on the type, no instance needed.</summary>
    internal static IEnumerable<PropertyInfo> GetContentProperties(Type type) =>
        type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p.CanWrite && !_skipPropertyNames.Contains(p.Name));

    /// <summary>
    /// Content properties that are <c>[CultureSpecific]</c> themselves, or are block-typed with a
    /// <c>[CultureSpecific]</c> property inside — the properties that vary by language.
    /// </summary>
    internal static List<PropertyInfo> GetLanguageVersionProperties(Type type) =>
        GetContentProperties(type)
            .Where(p => p.GetCustomAttribute<CultureSpecificAttribute>() is not null
                     || HasCultureSpecificProperty(p.PropertyType))
            .ToList();

    /// <summary>
    /// Looks only one level deep: the block type's own public properties are checked without the
    /// writable or skip-name filters, and blocks nested inside it are not examined, so a property
    /// of a block type holding one culture-specific property counts even when the property itself
    /// is unmarked.
    /// </summary>
    private static bool HasCultureSpecificProperty(Type propertyType) =>
        typeof(BlockData).IsAssignableFrom(propertyType)
        && propertyType.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Any(p => p.GetCustomAttribute<CultureSpecificAttribute>() is not null);
}
