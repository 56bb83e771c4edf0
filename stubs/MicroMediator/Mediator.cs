// Stand-in for the maker's RenleTra.MicroMediator package: resolves the request's handler from the service provider.
using Microsoft.Extensions.DependencyInjection;

namespace RenleTra.MicroMediator.Abstractions;

public sealed class Mediator(IServiceProvider serviceProvider) : IMediator
{
    public ValueTask<TResponse> SendAsync<TResponse>(IRequest<TResponse> request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The handler is keyed by the request's runtime type, which the generic call site does not know.
        var invoker = (Invoker<TResponse>)Activator.CreateInstance(
            typeof(Invoker<,>).MakeGenericType(request.GetType(), typeof(TResponse)))!;
        return invoker.InvokeAsync(request, serviceProvider, ct);
    }

    private abstract class Invoker<TResponse>
    {
        public abstract ValueTask<TResponse> InvokeAsync(object request, IServiceProvider services, CancellationToken ct);
    }

    private sealed class Invoker<TRequest, TResponse> : Invoker<TResponse> where TRequest : IRequest<TResponse>
    {
        public override ValueTask<TResponse> InvokeAsync(object request, IServiceProvider services, CancellationToken ct)
            => services.GetRequiredService<IRequestHandler<TRequest, TResponse>>().HandleAsync((TRequest)request, ct);
    }
}
