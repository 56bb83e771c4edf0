/*
 * The dashboard's status payload. ISeedTracker.GetStatusAsync fills the record totals; the
 * controller lays the remaining fields over that with a with-expression.
 */
namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>What has been seeded, plus the running operation and the wired-up providers.</summary>
public sealed record ContentSeederStatus
{
    /// <summary>Every record, partial ones included.</summary>
    public int TotalRecords { get; init; }

    /// <summary>Complete page records (one per language).</summary>
    public int Pages { get; init; }

    /// <summary>Complete block records (one per language).</summary>
    public int Blocks { get; init; }

    /// <summary>Complete shared-section instance and section blueprint records.</summary>
    public int Sections { get; init; }

    /// <summary>Records whose content was never marked saved.</summary>
    public int PartialRecords { get; init; }

    /// <summary>When a record was last written; null when there are none.</summary>
    public DateTime? LastSeededUtc { get; init; }

    public bool SupportsSections { get; init; }

    public SeedOperationSnapshot? Operation { get; init; }

    public IReadOnlyList<string> ChangedDefinitions { get; init; } = [];

    public SeederProviders? Providers { get; init; }

    public IReadOnlyList<SeedDefinitionStatus> Definitions { get; init; } = [];
}
