/*
 * What a site registers to have content seeded: an id, the tree to build, and the languages and
 * named rule sets that tree is generated with.
 */
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Definitions;

public interface ISeedDefinition
{
    /// Unique id; the tracker files every record under it.
    string Id { get; }

    SeedTree Build();

    /// The language content is first created in.
    string MasterLanguage => "en";

    /// Configured additional languages this definition opts out of.
    IReadOnlyList<string> ExtraLanguages => [];

    /// Named generator rule sets per content type; null when the definition has none.
    SeedGenerators? Generators => null;
}

/// A definition written for an AI text provider, whose rule sets are writing briefs.
public interface IAiSeedDefinition : ISeedDefinition
{
    WritingBrief WritingBrief { get; }
}
