/*
 * The one seed, reseed or delete that may run at a time: who started it, its cancellation and how
 * it ended. One instance serves the whole application.
 */
namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

public sealed record SeedOperationSnapshot(
    string? Name,
    string? StartedBy,
    DateTime? StartedUtc,
    bool IsRunning,
    DateTime? CompletedUtc,
    string? Outcome);

public sealed class SeedOperationMonitor
{
    private readonly object _lock = new();
    private CancellationTokenSource? _cancellation;
    private SeedOperationSnapshot _current = new(null, null, null, false, null, null);

    /// The running operation, or the last one, as it stands now.
    public SeedOperationSnapshot Current
    {
        get { lock (_lock) return _current; }
    }

    /// The token of the running operation.
    public CancellationToken Token
    {
        get { lock (_lock) return _cancellation?.Token ?? CancellationToken.None; }
    }

    /// Reserves the monitor for a new operation; false while another one runs.
    public bool TryBegin(string name, string? userEmail, string? userName)
    {
        lock (_lock)
        {
            if (_current.IsRunning)
            {
                return false;
            }

            _cancellation?.Dispose();
            _cancellation = new CancellationTokenSource();
            _current = new SeedOperationSnapshot(name, userEmail ?? userName, DateTime.UtcNow, true, null, null);
            return true;
        }
    }

    /// Asks the running operation to stop; false when none runs.
    public bool RequestCancel()
    {
        lock (_lock)
        {
            if (!_current.IsRunning || _cancellation is null)
            {
                return false;
            }

            _cancellation.Cancel();
            return true;
        }
    }

    /// Records how the running operation ended: null for success.
    public void Complete(Exception? failure)
    {
        lock (_lock)
        {
            var outcome = failure switch
            {
                null => "Completed",
                OperationCanceledException when _cancellation?.IsCancellationRequested == true => "Cancelled",
                _ => "Failed: " + failure.Message,
            };
            _current = _current with { IsRunning = false, CompletedUtc = DateTime.UtcNow, Outcome = outcome };
        }
    }
}
