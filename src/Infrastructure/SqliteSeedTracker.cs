/*
 * Keeps seed records and definition fingerprints in the SQLite tables ContentSeederMigration
 * creates. Each call opens its own pooled connection, so one instance can serve every scope.
 * Status totals are computed from one grouped query: counts per definition, content type and
 * partial flag.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Infrastructure;

/// <summary>The SQLite-backed <see cref="ISeedTracker"/>.</summary>
internal sealed class SqliteSeedTracker(IConfiguration configuration, IHostEnvironment environment) : ISeedTracker
{
    /// <summary>
    /// This order fixes the ordinals GetByDefinitionAsync reads (0 is Id, 10 is IsPartial) and must
    /// match the VALUES list in InsertAsync, so all three change together.
    /// </summary>
    private const string Columns =
        "Id, SeedDefinitionId, BlockDefinitionId, ContentGuid, ContentId, ContentType, Language, CreatedUtc, UpdatedUtc, SeedRunId, IsPartial";

    /// <summary>
    /// Complete matches these names exactly; a record whose ContentType is in none of the three
    /// arrays still counts toward TotalRecords and PartialRecords but toward no per-kind total.
    /// </summary>
    private static readonly string[] PageTypes = ["Page"];
    private static readonly string[] BlockTypes = ["Block"];
    /// <summary>
    /// Instance and blueprint records are added together into the single Sections total.
    /// </summary>
    private static readonly string[] SectionTypes = ["SectionInstance", "SectionBlueprint"];

    /// <summary>
    /// Resolved once per tracker; when no connection string is configured, this also creates the
    /// App_Data folder as the tracker is constructed.
    /// </summary>
    private readonly string _connectionString = ContentSeederDatabase.ConnectionString(configuration, environment);

    /// <summary>
    /// A null BlockDefinitionId is stored as NULL through the DBNull mapping; a repeated Id breaks
    /// the primary key, so the statement throws and its transaction is not committed.
    /// </summary>
    public Task InsertAsync(ContentSeederRecord record, CancellationToken ct)
        => ContentSeederDatabase.ExecuteAsync(_connectionString,
            $"INSERT INTO ContentSeederRecords ({Columns}) VALUES (@id, @definitionId, @blockId, @contentGuid, @contentId, @contentType, @language, @createdUtc, @updatedUtc, @seedRunId, @isPartial)",
            ct,
            ("@id", record.Id),
            ("@definitionId", record.SeedDefinitionId),
            ("@blockId", record.BlockDefinitionId),
            ("@contentGuid", record.ContentGuid),
            ("@contentId", record.ContentId),
            ("@contentType", record.ContentType),
            ("@language", record.Language),
            ("@createdUtc", record.CreatedUtc),
            ("@updatedUtc", record.UpdatedUtc),
            ("@seedRunId", record.SeedRunId),
            ("@isPartial", record.IsPartial));

    /// <summary>
    /// Changes only ContentId, IsPartial and UpdatedUtc, stamping the current UTC time; an id with
    /// no row updates nothing and raises no error.
    /// </summary>
    public Task MarkCompleteAsync(Guid id, int contentId, CancellationToken ct)
        => ContentSeederDatabase.ExecuteAsync(_connectionString,
            "UPDATE ContentSeederRecords SET ContentId = @contentId, IsPartial = @isPartial, UpdatedUtc = @updatedUtc WHERE Id = @id",
            ct,
            ("@id", id),
            ("@contentId", contentId),
            ("@isPartial", false),
            ("@updatedUtc", DateTime.UtcNow));

    /// <summary>
    /// Ordering by CreatedUtc then rowid keeps records that share a timestamp in insertion order;
    /// both dates come back marked as UTC.
    /// </summary>
    public async Task<IReadOnlyList<ContentSeederRecord>> GetByDefinitionAsync(string seedDefinitionId, CancellationToken ct)
        => await ContentSeederDatabase.QueryAsync(_connectionString,
            $"SELECT {Columns} FROM ContentSeederRecords WHERE SeedDefinitionId = @definitionId ORDER BY CreatedUtc, rowid",
            reader => new ContentSeederRecord
            {
                Id = reader.GetGuid(0),
                SeedDefinitionId = reader.GetString(1),
                BlockDefinitionId = reader.IsDBNull(2) ? null : reader.GetString(2),
                ContentGuid = reader.GetGuid(3),
                ContentId = reader.GetInt32(4),
                ContentType = reader.GetString(5),
                Language = reader.GetString(6),
                CreatedUtc = Utc(reader.GetDateTime(7)),
                UpdatedUtc = Utc(reader.GetDateTime(8)),
                SeedRunId = reader.GetGuid(9),
                IsPartial = reader.GetBoolean(10),
            },
            ct,
            ("@definitionId", seedDefinitionId)).ConfigureAwait(false);

    /// <summary>
    /// Reads the grouped rows once and totals them in memory: TotalRecords and PartialRecords take
    /// every group, the per-kind totals only complete ones. For groups (A, Page, complete, 3) and
    /// (A, Page, partial, 1): TotalRecords 4, Pages 3, PartialRecords 1. With no rows LastSeededUtc
    /// is null, which also keeps Max off an empty sequence.
    /// </summary>
    public async Task<ContentSeederStatus> GetStatusAsync(CancellationToken ct)
    {
        var groups = await ReadGroupsAsync(ct).ConfigureAwait(false);
        return new ContentSeederStatus
        {
            TotalRecords = groups.Sum(g => g.Count),
            Pages = Complete(groups, PageTypes),
            Blocks = Complete(groups, BlockTypes),
            Sections = Complete(groups, SectionTypes),
            PartialRecords = groups.Where(g => g.IsPartial).Sum(g => g.Count),
            LastSeededUtc = groups.Count == 0 ? null : groups.Max(g => g.LastUpdatedUtc),
        };
    }

    /// <summary>
    /// Groups the rows again by definition; each status takes the latest update among that
    /// definition's groups and is flagged partial when any of them is partial, and the last
    /// argument is always false here. A definition with no records gets no entry.
    /// </summary>
    public async Task<IReadOnlyList<SeedDefinitionStatus>> GetDefinitionStatusesAsync(CancellationToken ct)
    {
        var groups = await ReadGroupsAsync(ct).ConfigureAwait(false);
        return groups
            .GroupBy(g => g.SeedDefinitionId, StringComparer.Ordinal)
            .Select(d => new SeedDefinitionStatus(
                d.Key,
                Complete(d, PageTypes),
                Complete(d, BlockTypes),
                Complete(d, SectionTypes),
                d.Max(g => g.LastUpdatedUtc),
                d.Any(g => g.IsPartial),
                false))
            .ToList();
    }

    /// <summary>
    /// SeedDefinitionId is the table's primary key, so at most one row matches; null is returned
    /// when none does.
    /// </summary>
    public async Task<string?> GetDefinitionFingerprintAsync(string seedDefinitionId, CancellationToken ct)
    {
        var fingerprints = await ContentSeederDatabase.QueryAsync(_connectionString,
            "SELECT Fingerprint FROM ContentSeederFingerprints WHERE SeedDefinitionId = @definitionId",
            reader => reader.GetString(0),
            ct,
            ("@definitionId", seedDefinitionId)).ConfigureAwait(false);
        return fingerprints.FirstOrDefault();
    }

    /// <summary>
    /// An upsert: a new id inserts a row, an existing one has only its Fingerprint overwritten, so
    /// each definition keeps a single row.
    /// </summary>
    public Task SetDefinitionFingerprintAsync(string seedDefinitionId, string fingerprint, CancellationToken ct)
        => ContentSeederDatabase.ExecuteAsync(_connectionString,
            "INSERT INTO ContentSeederFingerprints (SeedDefinitionId, Fingerprint) VALUES (@definitionId, @fingerprint) " +
            "ON CONFLICT (SeedDefinitionId) DO UPDATE SET Fingerprint = excluded.Fingerprint",
            ct,
            ("@definitionId", seedDefinitionId),
            ("@fingerprint", fingerprint));

    /// <summary>
    /// Both deletes share one transaction, so the definition's records and its fingerprint are
    /// removed together or not at all; only rows in these two tables are affected.
    /// </summary>
    public Task DeleteDefinitionAsync(string seedDefinitionId, CancellationToken ct)
        => ContentSeederDatabase.ExecuteAsync(_connectionString,
            "DELETE FROM ContentSeederRecords WHERE SeedDefinitionId = @definitionId; " +
            "DELETE FROM ContentSeederFingerprints WHERE SeedDefinitionId = @definitionId;",
            ct,
            ("@definitionId", seedDefinitionId));

    /// <summary>
    /// Empties both tables for every definition in one transaction; the tables themselves remain,
    /// so no migration is needed before the next write.
    /// </summary>
    public Task TruncateAsync(CancellationToken ct)
        => ContentSeederDatabase.ExecuteAsync(_connectionString,
            "DELETE FROM ContentSeederRecords; DELETE FROM ContentSeederFingerprints;",
            ct);

    /// <summary>Record counts and the latest write per definition, content type and partial flag.</summary>
    private Task<List<RecordGroup>> ReadGroupsAsync(CancellationToken ct)
        => ContentSeederDatabase.QueryAsync(_connectionString,
            "SELECT SeedDefinitionId, ContentType, IsPartial, COUNT(*), MAX(UpdatedUtc) FROM ContentSeederRecords " +
            "GROUP BY SeedDefinitionId, ContentType, IsPartial",
            reader => new RecordGroup(
                reader.GetString(0), reader.GetString(1), reader.GetBoolean(2), reader.GetInt32(3), Utc(reader.GetDateTime(4))),
            ct);

    /// <summary>The number of complete records whose content type is one of <paramref name="contentTypes"/>.</summary>
    private static int Complete(IEnumerable<RecordGroup> groups, string[] contentTypes)
        => groups.Where(g => !g.IsPartial && contentTypes.Contains(g.ContentType)).Sum(g => g.Count);

    // SQLite keeps dates as text without a kind; every stored date is UTC.
    private static DateTime Utc(DateTime value) => DateTime.SpecifyKind(value, DateTimeKind.Utc);

    /// <summary>
    /// One row of the grouped query: Count is COUNT(*) and LastUpdatedUtc is MAX(UpdatedUtc) for
    /// that definition, content type and partial flag.
    /// </summary>
    private sealed record RecordGroup(string SeedDefinitionId, string ContentType, bool IsPartial, int Count, DateTime LastUpdatedUtc);
}
