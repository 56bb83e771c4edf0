/*
 * Creates the seed tracker's tables when they are missing. It runs at every startup and leaves
 * existing tables and their rows untouched.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace RenleTra.Optimizely.ContentSeeder.Infrastructure;

/// <summary>Creates the tables <see cref="SqliteSeedTracker"/> reads and writes.</summary>
internal sealed class ContentSeederMigration(IConfiguration configuration, IHostEnvironment environment)
{
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS ContentSeederRecords (
            Id TEXT NOT NULL PRIMARY KEY,
            SeedDefinitionId TEXT NOT NULL,
            BlockDefinitionId TEXT NULL,
            ContentGuid TEXT NOT NULL,
            ContentId INTEGER NOT NULL,
            ContentType TEXT NOT NULL,
            Language TEXT NOT NULL,
            CreatedUtc TEXT NOT NULL,
            UpdatedUtc TEXT NOT NULL,
            SeedRunId TEXT NOT NULL,
            IsPartial INTEGER NOT NULL
        );
        CREATE INDEX IF NOT EXISTS IX_ContentSeederRecords_SeedDefinitionId
            ON ContentSeederRecords (SeedDefinitionId);
        CREATE TABLE IF NOT EXISTS ContentSeederFingerprints (
            SeedDefinitionId TEXT NOT NULL PRIMARY KEY,
            Fingerprint TEXT NOT NULL
        );
        """;

    public Task RunAsync(CancellationToken ct)
        => ContentSeederDatabase.ExecuteAsync(ContentSeederDatabase.ConnectionString(configuration, environment), Schema, ct);
}
