/*
 * Optional second face of a content generation provider: one that can translate fills a language
 * branch from the master language version instead of generating it afresh.
 */
using System.Reflection;

namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>
/// Implemented by a <see cref="IContentGenerationProvider"/> that can translate; the seeders then
/// translate language branches and layout elements rather than generating them.
/// </summary>
public interface IContentTranslationProvider
{
    /// <summary>
    /// Writes <paramref name="properties"/> of <paramref name="source"/>, translated from
    /// <paramref name="sourceLanguage"/> to <paramref name="targetLanguage"/>, onto <paramref name="target"/>.
    /// </summary>
    Task TranslateAsync(
        object source,
        object target,
        IReadOnlyList<PropertyInfo> properties,
        string sourceLanguage,
        string targetLanguage,
        Type contentType,
        CancellationToken ct = default);
}
