/*
 * Registers the host's seeder choices on an IServiceCollection through a fluent builder, and each
 * method returns the same builder so calls can be chained. Seed definitions are added as transient
 * services and completion handlers as scoped services, so repeated calls add more registrations
 * instead of replacing earlier ones. The Use methods go through Replace, which removes every
 * existing registration of the service before adding the new one, so the last call wins. Bogus
 * extension callbacks are stored as options configuration and run against
 * BogusGeneratorMapOptions.AdditionalGenerators when those options are resolved.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Definitions;
using RenleTra.Optimizely.ContentSeeder.Providers.Bogus;

namespace RenleTra.Optimizely.ContentSeeder.Extensions;

public sealed class ContentSeederBuilder(IServiceCollection services)
{
    public ContentSeederBuilder AddDefinition<TDefinition>() where TDefinition : class, ISeedDefinition
    {
        // Each call adds one more ISeedDefinition, so resolving IEnumerable<ISeedDefinition>
        // returns all of them in registration order.
        services.AddTransient<ISeedDefinition, TDefinition>();
        return this;
    }

    public ContentSeederBuilder AddSeedCompletedHandler<THandler>() where THandler : class, ISeedCompletedHandler
    {
        services.AddScoped<ISeedCompletedHandler, THandler>();
        return this;
    }

    public ContentSeederBuilder UseContentGenerationProvider<TProvider>() where TProvider : class, IContentGenerationProvider
        => Replace<IContentGenerationProvider, TProvider>(ServiceLifetime.Scoped);

    public ContentSeederBuilder UseImageContentFactory<TFactory>() where TFactory : class, IImageContentFactory
        => Replace<IImageContentFactory, TFactory>(ServiceLifetime.Scoped);

    public ContentSeederBuilder UseImageSource<TSource>() where TSource : class, IImageSource
        => Replace<IImageSource, TSource>(ServiceLifetime.Scoped);

    public ContentSeederBuilder UseBogusPropertyMap<TMap>() where TMap : class, IBogusPropertyMap
        => Replace<IBogusPropertyMap, TMap>(ServiceLifetime.Singleton);

    public ContentSeederBuilder ExtendBogusPropertyMap(Action<Dictionary<string, Func<Bogus.Faker, object?>>> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);
        // Configure callbacks accumulate: two calls run both delegates on the same
        // AdditionalGenerators dictionary, in call order, so the later delegate can overwrite a
        // key the earlier one set.
        services.Configure<BogusGeneratorMapOptions>(opts =>
            configure(opts.AdditionalGenerators));

        return this;
    }

    private ContentSeederBuilder Replace<TService, TImplementation>(ServiceLifetime lifetime)
        where TService : class
        where TImplementation : class, TService
    {
        // RemoveAll clears every descriptor for TService, including a default one and any earlier
        // Use call, so only this implementation remains.
        services.RemoveAll<TService>();
        services.Add(ServiceDescriptor.Describe(typeof(TService), typeof(TImplementation), lifetime));
        return this;
    }
}
