using RenleTra.Optimizely.ContentSeeder.Definitions;

namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

/// <summary>
/// Internal set of section references, keyed by string.
/// </summary>
internal sealed record SectionSet(IReadOnlyDictionary<string, SectionRef> Refs) : ISectionSet;
