/*
 * Records what the seeders create, per seed definition, and the fingerprint each definition had
 * when it was first seeded. The dashboard's totals and per-definition counts come from here.
 */
namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>Persists seed records and definition fingerprints.</summary>
public interface ISeedTracker
{
    Task InsertAsync(ContentSeederRecord record, CancellationToken ct);

    /// <summary>Stores the saved content id and clears the record's partial flag.</summary>
    Task MarkCompleteAsync(Guid id, int contentId, CancellationToken ct);

    /// <summary>The definition's records, oldest first.</summary>
    Task<IReadOnlyList<ContentSeederRecord>> GetByDefinitionAsync(string seedDefinitionId, CancellationToken ct);

    /// <summary>Totals over every record; the controller adds the remaining fields.</summary>
    Task<ContentSeederStatus> GetStatusAsync(CancellationToken ct);

    /// <summary>One entry per definition that has records, with IsChanged false.</summary>
    Task<IReadOnlyList<SeedDefinitionStatus>> GetDefinitionStatusesAsync(CancellationToken ct);

    /// <summary>The stored fingerprint, or null when none was stored.</summary>
    Task<string?> GetDefinitionFingerprintAsync(string seedDefinitionId, CancellationToken ct);

    /// <summary>Stores the fingerprint, replacing any earlier one.</summary>
    Task SetDefinitionFingerprintAsync(string seedDefinitionId, string fingerprint, CancellationToken ct);

    /// <summary>Removes the definition's records and its fingerprint.</summary>
    Task DeleteDefinitionAsync(string seedDefinitionId, CancellationToken ct);

    /// <summary>Removes every record and fingerprint.</summary>
    Task TruncateAsync(CancellationToken ct);
}
