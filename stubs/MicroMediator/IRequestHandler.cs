// Stand-in for the maker's RenleTra.MicroMediator package: the handler of one request type.
namespace RenleTra.MicroMediator.Abstractions;

public interface IRequestHandler<in TRequest, TResponse> where TRequest : IRequest<TResponse>
{
    ValueTask<TResponse> HandleAsync(TRequest request, CancellationToken ct);
}
