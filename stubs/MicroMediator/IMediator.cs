// Stand-in for the maker's RenleTra.MicroMediator package: sends a request to its handler.
namespace RenleTra.MicroMediator.Abstractions;

public interface IMediator
{
    ValueTask<TResponse> SendAsync<TResponse>(IRequest<TResponse> request, CancellationToken ct = default);
}
