/*
 * Starts the example host in-process, and each fixture gets its own temporary folder for the
 * tracker's SQLite file, which is removed on disposal.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Tests;

/// The example host with its own tracker database and a seed-completed handler that counts calls;
/// <paramref name="configure"/> adds a test's own settings or services.
public sealed class HostFixture(Action<IWebHostBuilder>? configure = null) : WebApplicationFactory<Program>
{
    private readonly string _folder = Directory.CreateTempSubdirectory("seeder-host").FullName;

    public CompletedHandler Completed { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Pointing the ContentSeeder connection string into this fixture's folder keeps tests from
        // sharing seed records.
        builder.UseSetting("ConnectionStrings:ContentSeeder", $"Data Source={Path.Combine(_folder, "seeder.db")}");
        builder.ConfigureServices(services => services.AddSingleton<ISeedCompletedHandler>(Completed));
        // The test's hook runs last, so its settings and services come after the fixture's own.
        configure?.Invoke(builder);
    }

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        // Pooled SQLite connections can keep the file open, so the pools are cleared before the
        // folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    public sealed class CompletedHandler : ISeedCompletedHandler
    {
        public List<string?> Calls { get; } = [];

        public Task OnSeedCompletedAsync(string? definitionId, CancellationToken ct)
        {
            Calls.Add(definitionId);
            return Task.CompletedTask;
        }
    }
}
