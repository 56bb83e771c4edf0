// Stand-in for the maker's RenleTra.MicroMediator package: a request answered by one handler.
namespace RenleTra.MicroMediator.Abstractions;

public interface IRequest<TResponse>;
