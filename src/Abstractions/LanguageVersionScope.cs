/*
 * A flag on the async flow, set while a language version of existing content is filled, so
 * providers fill only the culture-specific values.
 */
namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// Marks, on this async flow, that a language version of existing content is being filled, so
/// providers leave the values shared with the master alone.
public static class LanguageVersionScope
{
    private static readonly AsyncLocal<bool> _active = new();

    public static bool IsActive => _active.Value;

    public static IDisposable Enter()
    {
        var previous = _active.Value;
        _active.Value = true;
        return new Restore(previous);
    }

    private sealed class Restore(bool previous) : IDisposable
    {
        public void Dispose() => _active.Value = previous;
    }
}
