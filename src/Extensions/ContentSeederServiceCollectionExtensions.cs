/*
 * The add-on's one start: registers every service the dashboard, the API, the hosted service and
 * the orchestrator take, with the defaults that the builder's Use methods then replace.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.Construction;
using EPiServer.DataAbstraction;
using EPiServer.VisualBuilder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Infrastructure;
using RenleTra.Optimizely.ContentSeeder.Options;
using RenleTra.Optimizely.ContentSeeder.Orchestration;
using RenleTra.Optimizely.ContentSeeder.Providers;
using RenleTra.Optimizely.ContentSeeder.Providers.Bogus;
using RenleTra.Optimizely.ContentSeeder.Providers.Media;

namespace RenleTra.Optimizely.ContentSeeder.Extensions;

public static class ContentSeederServiceCollectionExtensions
{
    /// <summary>
    /// Adds the content seeder. Options bind from the "ContentSeeder" configuration section when a
    /// configuration is given, then <paramref name="configureOptions"/> runs.
    /// </summary>
    public static IServiceCollection AddContentSeeder(
        this IServiceCollection services,
        Action<ContentSeederBuilder>? configure = null,
        Action<ContentSeederOptions>? configureOptions = null,
        IConfiguration? configuration = null)
    {
        // The section binding is registered before configureOptions, and the options system runs
        // configure steps in registration order, so values set in code override those read from
        // configuration.
        var options = services.AddOptions<ContentSeederOptions>();
        if (configuration is not null)
        {
            options.Bind(configuration.GetSection(ContentSeederOptions.SectionName));
        }

        if (configureOptions is not null)
        {
            options.Configure(configureOptions);
        }

        services.AddOptions<BogusGeneratorMapOptions>();
        services.AddHttpClient("ContentSeeder");
        services.AddMicroMediator(typeof(ContentSeederServiceCollectionExtensions).Assembly);

        // Each TryAdd keeps a registration already made for the same service type, so a host can
        // supply its own tracker, provider or source by registering it before calling this method.
        services.TryAddSingleton<ISeedTracker, SqliteSeedTracker>();
        services.TryAddSingleton<ContentSeederMigration>();
        services.TryAddSingleton<SeedOperationMonitor>();
        services.TryAddScoped<ISeedDefinitionAccessor, SeedDefinitionAccessor>();
        services.TryAddSingleton<IContentCapabilities, ContentCapabilities>();
        services.TryAddScoped<ISeedOrchestrator, SeedOrchestrator>();
        // Built through a factory in each scope, because the choice between the real and the no-op
        // seeder depends on whether IBlueprintRepository resolves at that moment.
        services.TryAddScoped<ISectionSeeder>(CreateSectionSeeder);
        services.TryAddScoped<EditorContentGuard>();
        services.TryAddScoped<SeededMediaWriter>();
        services.TryAddScoped<IVideoProvider, VideoProvider>();
        services.TryAddSingleton<IRichTextConverter, XhtmlRichTextConverter>();
        // Dependencies are fetched with GetService, so a repository, factory or builder that is
        // not registered reaches the adapter as null instead of failing resolution here.
        services.TryAddSingleton<IContentModelAdapter>(provider => new OptimizelyContentModelAdapter(
            provider.GetService<IContentTypeRepository>(),
            provider.GetService<IContentDataFactory<BlockData>>(),
            provider.GetService<IContentDataBuilder>()));
        services.TryAddSingleton<IBogusPropertyMap, BogusPropertyMap>();
        services.TryAddScoped<IContentGenerationProvider, BogusContentGenerationProvider>();
        services.TryAddScoped<IImageContentFactory, OptimizelyImageContentFactory>();
        services.TryAddScoped<IImageSource, GeneratedImageSource>();
        services.AddHostedService<ContentSeederHostedService>();

        // The builder callback runs last, once every default above is registered, so what it adds
        // is applied on top of those defaults; with no callback the defaults stand.
        configure?.Invoke(new ContentSeederBuilder(services));
        return services;
    }

    /// Visual Builder sections are seeded where the host offers blueprints; elsewhere the no-op seeder stands in.
    private static ISectionSeeder CreateSectionSeeder(IServiceProvider provider)
    {
        // The no-op seeder is chosen only when no IBlueprintRepository resolves; past this point
        // every other dependency is required, and a missing one throws.
        if (provider.GetService<IBlueprintRepository>() is not { } blueprints)
        {
            return new NoSectionSeeder();
        }

        // One logger serves both the seeder and its VideoApplier, and the same generation provider
        // instance goes to the seeder and its GenerationRunner; the options value is read once,
        // when the seeder is built.
        var logger = provider.GetRequiredService<ILogger<SectionSeeder>>();
        var generation = provider.GetRequiredService<IContentGenerationProvider>();
        return new SectionSeeder(
            provider.GetRequiredService<IContentRepository>(),
            provider.GetRequiredService<IContentLoader>(),
            provider.GetRequiredService<IContentTypeRepository>(),
            generation,
            blueprints,
            provider.GetRequiredService<IBlueprintContentFactory>(),
            provider.GetRequiredService<ICompositionMapper>(),
            provider.GetRequiredService<ISeedTracker>(),
            new VideoApplier(provider.GetRequiredService<IVideoProvider>(), logger),
            new GenerationRunner(generation, provider.GetRequiredService<IOptions<ContentSeederOptions>>().Value),
            logger);
    }

    /// <summary>
    /// Uses the same test as CreateSectionSeeder, so SupportsSections is true exactly when the real
    /// SectionSeeder would be built; the repository is looked up again on every read.
    /// </summary>
    private sealed class ContentCapabilities(IServiceProvider provider) : IContentCapabilities
    {
        public bool SupportsSections => provider.GetService<IBlueprintRepository>() is not null;
    }
}
