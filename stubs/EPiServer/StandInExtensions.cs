// Stand-in for the CMS host's API: what the CMS's own startup would register, for a host without
// the CMS. AddCmsStandIn adds the in-memory services; MapStandInMenu shows the shell menu as JSON.
using System.Reflection;
using EPiServer.Construction;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Blobs;
using EPiServer.Shell.Modules;
using EPiServer.Shell.Navigation;
using EPiServer.VisualBuilder;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer;

public static class StandInExtensions
{
    /// <summary>
    /// Registers the in-memory CMS as singletons. The content types are the [ContentType] classes of
    /// <paramref name="contentTypeAssemblies"/>, besides the system types the store's own items use.
    /// </summary>
    public static IServiceCollection AddCmsStandIn(this IServiceCollection services, params Assembly[] contentTypeAssemblies)
    {
        var contentTypes = new ContentTypeRepository(contentTypeAssemblies);
        services.AddOptions<ProtectedModuleOptions>();
        services.AddSingleton(contentTypes);
        services.AddSingleton<IContentTypeRepository>(contentTypes);
        services.AddSingleton(typeof(IContentDataFactory<>), typeof(ContentDataFactory<>));
        services.AddSingleton<IContentDataBuilder, ContentDataBuilder>();
        services.AddSingleton<ContentStore>();
        services.AddSingleton<IContentRepository>(provider => provider.GetRequiredService<ContentStore>());
        services.AddSingleton<IContentLoader>(provider => provider.GetRequiredService<ContentStore>());
        services.AddSingleton<IBlobFactory, MemoryBlobFactory>();
        services.AddSingleton<ICompositionMapper, CompositionMapper>();
        services.AddSingleton<BlueprintStore>();
        services.AddSingleton<IBlueprintRepository>(provider => provider.GetRequiredService<BlueprintStore>());
        services.AddSingleton<IBlueprintContentFactory>(provider => provider.GetRequiredService<BlueprintStore>());
        return services;
    }

    /// <summary>
    /// Lists as JSON, by sort index, the menu items of every [MenuProvider] class in the loaded
    /// assemblies that the signed-in user may see.
    /// </summary>
    public static IEndpointConventionBuilder MapStandInMenu(this IEndpointRouteBuilder endpoints, string path = StandInRoutes.Menu) =>
        endpoints.MapGet(path, async (HttpContext context) =>
        {
            var authorization = context.RequestServices.GetService<IAuthorizationService>();
            var items = new List<MenuItem>();
            foreach (var providerType in MenuProviderTypes())
            {
                var menu = (IMenuProvider)ActivatorUtilities.CreateInstance(context.RequestServices, providerType);
                foreach (var item in menu.GetMenuItems())
                {
                    if (item.AuthorizationPolicy is null
                        || (authorization is not null
                            && (await authorization.AuthorizeAsync(context.User, item.AuthorizationPolicy)).Succeeded))
                    {
                        items.Add(item);
                    }
                }
            }

            return Results.Json(items.OrderBy(i => i.SortIndex)
                .Select(i => new { i.Text, i.Path, i.Url, i.SortIndex, i.AuthorizationPolicy }));
        });

    private static IEnumerable<Type> MenuProviderTypes() =>
        AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic)
            .SelectMany(a =>
            {
                try
                {
                    return a.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    return ex.Types.OfType<Type>().ToArray();
                }
            })
            .Where(t => t is { IsClass: true, IsAbstract: false } && typeof(IMenuProvider).IsAssignableFrom(t)
                        && t.IsDefined(typeof(MenuProviderAttribute), inherit: false));
}
