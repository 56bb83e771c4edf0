/*
 * Carries, on the async flow, the rule set the item being generated was declared with, so the
 * generation provider picks that set's generators.
 */
namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// The rule set the item being generated on this async flow was declared with; null for the default rules.
public static class SeedInstanceScope
{
    private static readonly AsyncLocal<string?> _current = new();

    public static string? Current => _current.Value;

    /// Sets the rule set until the returned scope is disposed, which restores the previous one.
    public static IDisposable Enter(string? instance)
    {
        var previous = _current.Value;
        _current.Value = instance;
        return new Restore(() => _current.Value = previous);
    }

    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}
