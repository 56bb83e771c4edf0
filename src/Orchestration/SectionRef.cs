using RenleTra.Optimizely.ContentSeeder.Definitions;

namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

/// <summary>
/// Internal reference to a section.
/// </summary>
internal readonly record struct SectionRef(SectionDefinition Definition, bool IsStructural, Guid BlueprintId);
