/*
 * What a dry run reports: per definition, how much exists and how much a seed would create.
 */
namespace RenleTra.Optimizely.ContentSeeder.Definitions;

public sealed record DryRunResult(IReadOnlyList<DryRunDefinitionResult> Definitions);

public sealed record DryRunDefinitionResult(
    string DefinitionId,
    int WouldCreate,
    int Existing,
    bool Changed,
    IReadOnlyList<DryRunKindCount> Kinds,
    IReadOnlyList<string> Languages,
    bool HasPartialRecords);

public sealed record DryRunKindCount(string Kind, int Total, int Existing, int WouldCreate);
