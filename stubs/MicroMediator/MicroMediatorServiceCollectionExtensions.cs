// Stand-in for the maker's RenleTra.MicroMediator package: registers the mediator and the handlers it finds.
using System.Reflection;
using RenleTra.MicroMediator.Abstractions;

namespace Microsoft.Extensions.DependencyInjection;

public static class MicroMediatorServiceCollectionExtensions
{
    /// <summary>Registers <see cref="IMediator"/> and every request handler in <paramref name="assemblies"/>, all scoped.</summary>
    public static IServiceCollection AddMicroMediator(this IServiceCollection services, params Assembly[] assemblies)
    {
        services.AddScoped<IMediator, Mediator>();

        foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(t => t is { IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false }))
        {
            foreach (var handlerInterface in type.GetInterfaces()
                         .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequestHandler<,>)))
            {
                services.AddScoped(handlerInterface, type);
            }
        }

        return services;
    }
}
