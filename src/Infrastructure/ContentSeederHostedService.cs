/*
 * Runs once at host start inside one DI scope. It logs whether the module name appears among the
 * registered protected modules, runs ContentSeederMigration, and then sends a SeedCommand through
 * the mediator only when SeedOnStartup is set. Exceptions from the migration are not caught here,
 * while seeding failures and cancellation are logged and StartAsync returns normally. StopAsync
 * does nothing.
 */
using EPiServer.Shell.Modules;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RenleTra.MicroMediator.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Application;
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Infrastructure;

/// <summary>
/// Optimizely-specific startup actions.
/// <list type="bullet">
///   <item><description><b>Migration</b> — always runs on startup, independent of
///     <see cref="ContentSeederOptions.SeedOnStartup"/>.</description></item>
///   <item><description><c>SeedCommand</c> — runs only when
///     <see cref="ContentSeederOptions.SeedOnStartup"/> is <c>true</c>.</description></item>
/// </list>
/// </summary>
public sealed class ContentSeederHostedService(
    IServiceScopeFactory scopeFactory,
    IOptions<ContentSeederOptions> options,
    IOptions<ProtectedModuleOptions> moduleOptions,
    ILogger<ContentSeederHostedService> logger)
    : IHostedService
{
    private const string ModuleName = "RenleTra.Optimizely.ContentSeeder";

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await using AsyncServiceScope scope = scopeFactory.CreateAsyncScope();

        logger.LogInformation("Running ContentSeeder startup checks.");

        // The names are collected so the log can list them; the match below ignores case.
        var registeredModules = moduleOptions.Value.Items.Select(m => m.Name).ToList();
        if (registeredModules.Any(n => string.Equals(n, ModuleName, StringComparison.OrdinalIgnoreCase)))
        {
            logger.LogInformation(
                "ContentSeeder: Shell module '{Module}' IS registered in ProtectedModuleOptions. " +
                "Registered modules: {All}",
                ModuleName,
                string.Join(", ", registeredModules));
        }
        else
        {
            // Only a warning: startup continues when the module is missing.
            logger.LogWarning(
                "ContentSeeder: Shell module '{Module}' is NOT in ProtectedModuleOptions. " +
                "Menu provider will not appear. Registered modules: {All}",
                ModuleName,
                string.Join(", ", registeredModules));
        }

        // Awaited before the SeedOnStartup check, so seeding can only begin after the migration
        // has finished.
        var migration = scope.ServiceProvider.GetRequiredService<ContentSeederMigration>();
        await migration.RunAsync(cancellationToken).ConfigureAwait(false);

        if (!options.Value.SeedOnStartup)
        {
            logger.LogDebug("ContentSeeder: SeedOnStartup is false — skipping automatic seeding.");
            return;
        }

        logger.LogInformation("ContentSeeder: SeedOnStartup is true — beginning seed.");

        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
        try
        {
            // The seed runs inside the same scope as the migration.
            await mediator.SendAsync(new SeedCommand(null), cancellationToken).ConfigureAwait(false);
            logger.LogInformation("ContentSeeder: Startup seeding complete.");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation is logged rather than rethrown.
            logger.LogWarning("ContentSeeder: Startup seeding was cancelled.");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "ContentSeeder: Startup seeding failed.");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
