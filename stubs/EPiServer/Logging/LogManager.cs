// Stand-in for the CMS host's API: the CMS logging facade, writing to the console.
namespace EPiServer.Logging;

public interface ILogger
{
    void Information(string message);
}

public static class LogManager
{
    public static ILogger GetLogger(Type type) => new ConsoleLogger(type.FullName ?? type.Name);

    private sealed class ConsoleLogger(string category) : ILogger
    {
        public void Information(string message) => Console.WriteLine($"info: {category}: {message}");
    }
}
