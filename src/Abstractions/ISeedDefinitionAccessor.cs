/*
 * Holds the definition the running seed works on, one per scope, so providers can read its rule
 * sets and owner id without having it passed to them.
 */
using RenleTra.Optimizely.ContentSeeder.Definitions;

namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// The definition the running seed works on, so providers can read its rule sets and owner id.
public interface ISeedDefinitionAccessor
{
    ISeedDefinition? Current { get; set; }
}

internal sealed class SeedDefinitionAccessor : ISeedDefinitionAccessor
{
    public ISeedDefinition? Current { get; set; }
}
