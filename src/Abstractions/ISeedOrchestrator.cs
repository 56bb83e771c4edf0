/*
 * The seeding operations the application layer sends work to: seed, reseed, delete and dry run,
 * each for every registered definition or for one definition id, plus the list of ids and of the
 * definitions whose content has changed since they were seeded.
 */
using RenleTra.Optimizely.ContentSeeder.Definitions;

namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

public interface ISeedOrchestrator
{
    /// <summary>The ids of the registered seed definitions, in registration order.</summary>
    IReadOnlyList<string> DefinitionIds { get; }

    Task SeedAsync(CancellationToken ct = default);

    Task SeedAsync(string seedDefinitionId, CancellationToken ct = default);

    Task ReseedAsync(CancellationToken ct = default);

    Task ReseedAsync(string seedDefinitionId, CancellationToken ct = default);

    Task DeleteAllAsync(CancellationToken ct = default);

    Task DeleteAllAsync(string seedDefinitionId, CancellationToken ct = default);

    Task<DryRunResult> DryRunAsync(CancellationToken ct = default);

    Task<DryRunResult> DryRunAsync(string seedDefinitionId, CancellationToken ct = default);

    /// <summary>The ids of the definitions whose built tree no longer matches what was seeded.</summary>
    Task<IReadOnlyList<string>> GetChangedDefinitionsAsync(CancellationToken ct = default);
}
