/*
 * Works out the languages one run of a definition seeds: its master language, then the configured
 * additional languages it does not opt out of.
 */
using RenleTra.Optimizely.ContentSeeder.Definitions;
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

/// The languages one run of a definition works in: the master first, then the additional ones.
internal sealed record SeedLanguages(string Master, string[] Additional)
{
    public IReadOnlyList<string> All { get; } = [Master, .. Additional];

    /// The configured additional languages, minus the master and any the definition opts out of in ExtraLanguages.
    public static SeedLanguages Resolve(ISeedDefinition definition, ContentSeederOptions options)
    {
        var master = definition.MasterLanguage;
        var additional = (options.AdditionalLanguages ?? [])
            .Where(language => !string.IsNullOrWhiteSpace(language))
            .Select(language => language.Trim())
            .Where(language => !string.Equals(language, master, StringComparison.OrdinalIgnoreCase)
                && !definition.ExtraLanguages.Contains(language, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return new SeedLanguages(master, additional);
    }
}
