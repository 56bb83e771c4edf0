/*
 * Tests for SqliteSeedTracker against a real SQLite store in a temporary folder. InitializeAsync
 * runs ContentSeederMigration twice over that folder and then builds the tracker from the same
 * configuration and environment. Each test inserts records through the tracker and checks what its
 * read methods return. DisposeAsync releases the pooled connections and deletes the folder.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Infrastructure;

namespace RenleTra.Optimizely.ContentSeeder.Tests;

public sealed class TrackerTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own empty folder
    /// and its own store.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("seeder-tracker").FullName;
    private SqliteSeedTracker _tracker = null!;

    public async Task InitializeAsync()
    {
        var configuration = new ConfigurationBuilder().Build();
        // The empty configuration and this minimal environment, with its content root set to the
        // test folder, are shared by the migration and the tracker.
        var environment = new Environment { ContentRootPath = _folder };
        await new ContentSeederMigration(configuration, environment).RunAsync(CancellationToken.None);
        // A second run of the migration leaves the tables alone.
        await new ContentSeederMigration(configuration, environment).RunAsync(CancellationToken.None);
        _tracker = new SqliteSeedTracker(configuration, environment);
    }

    public Task DisposeAsync()
    {
        // Pooled connections can keep files in the folder open, so the pools are cleared first to
        // let the recursive delete succeed.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
        return Task.CompletedTask;
    }

    [Fact]
    public async Task RecordStaysPartialUntilMarkedComplete()
    {
        var record = Record("news", "Page");
        await _tracker.InsertAsync(record, default);

        Assert.True(Assert.Single(await _tracker.GetByDefinitionAsync("news", default)).IsPartial);

        // The content id 42 is stored with the record and is checked on the reloaded record below.
        await _tracker.MarkCompleteAsync(record.Id, 42, default);

        var stored = Assert.Single(await _tracker.GetByDefinitionAsync("news", default));
        Assert.False(stored.IsPartial);
        Assert.Equal((42, record.ContentGuid, "sv"), (stored.ContentId, stored.ContentGuid, stored.Language));
        var status = Assert.Single(await _tracker.GetDefinitionStatusesAsync(default));
        Assert.Equal(("news", 1, false), (status.SeedDefinitionId, status.Pages, status.HasPartialRecords));
    }

    [Fact]
    public async Task DeletingOneDefinitionKeepsTheOthers()
    {
        await _tracker.InsertAsync(Record("news", "Page"), default);
        await _tracker.InsertAsync(Record("shop", "Block"), default);
        await _tracker.SetDefinitionFingerprintAsync("news", "a", default);
        await _tracker.SetDefinitionFingerprintAsync("shop", "b", default);

        // Only the "news" records and fingerprint should go, while the "shop" record and its
        // fingerprint "b" stay.
        await _tracker.DeleteDefinitionAsync("news", default);

        Assert.Empty(await _tracker.GetByDefinitionAsync("news", default));
        Assert.Null(await _tracker.GetDefinitionFingerprintAsync("news", default));
        Assert.Single(await _tracker.GetByDefinitionAsync("shop", default));
        Assert.Equal("b", await _tracker.GetDefinitionFingerprintAsync("shop", default));
    }

    /// <summary>
    /// New Guids on each call keep records distinct, and every record starts partial with language
    /// "sv".
    /// </summary>
    private static ContentSeederRecord Record(string definition, string type) => new()
    {
        Id = Guid.NewGuid(),
        SeedDefinitionId = definition,
        ContentGuid = Guid.NewGuid(),
        ContentType = type,
        Language = "sv",
        SeedRunId = Guid.NewGuid(),
        IsPartial = true,
        CreatedUtc = DateTime.UtcNow,
        UpdatedUtc = DateTime.UtcNow,
    };

    private sealed class Environment : IHostEnvironment
    {
        public string EnvironmentName { get; set; } = "Test";
        public string ApplicationName { get; set; } = "Tests";
        public string ContentRootPath { get; set; } = "";
        public IFileProvider ContentRootFileProvider { get; set; } = new NullFileProvider();
    }
}
