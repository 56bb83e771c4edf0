/*
 * Normalises the rule-set names definitions are declared with, so blank and padded names compare
 * alike.
 */
namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// Rule-set names as definitions store them: trimmed, and null when blank.
internal static class DefinitionInstance
{
    public static string? Normalise(string? instance) => string.IsNullOrWhiteSpace(instance) ? null : instance.Trim();
}
