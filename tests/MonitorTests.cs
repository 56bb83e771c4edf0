/*
 * Drives SeedOperationMonitor directly: one operation at a time, cancelled through its token, with
 * an outcome text recorded on Complete.
 */
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Tests;

public class MonitorTests
{
    [Fact]
    public void SecondStartIsRefusedUntilTheFirstCompletes()
    {
        var monitor = new SeedOperationMonitor();

        Assert.True(monitor.TryBegin("Seed", "ann@example.com", "ann"));
        Assert.False(monitor.TryBegin("Delete", null, "bob"));
        // Current still describes the first operation, because the refused start changed nothing.
        Assert.Equal(("Seed", "ann@example.com", true), (monitor.Current.Name, monitor.Current.StartedBy, monitor.Current.IsRunning));

        Assert.True(monitor.RequestCancel());
        Assert.True(monitor.Token.IsCancellationRequested);
        monitor.Complete(new OperationCanceledException());

        Assert.Equal((false, "Cancelled"), (monitor.Current.IsRunning, monitor.Current.Outcome));
        // Once the first operation has completed, a new start is accepted and gets a fresh,
        // uncancelled token.
        Assert.True(monitor.TryBegin("Delete", null, "bob"));
        Assert.False(monitor.Token.IsCancellationRequested);
    }

    [Fact]
    public void CancelWithNothingRunningIsRefused()
    {
        var monitor = new SeedOperationMonitor();
        Assert.False(monitor.RequestCancel());

        monitor.TryBegin("Seed", null, null);
        monitor.Complete(new InvalidOperationException("boom"));

        // After a failure nothing is running, so cancel is refused again, and the outcome carries
        // the exception message.
        Assert.False(monitor.RequestCancel());
        Assert.Equal("Failed: boom", monitor.Current.Outcome);
    }
}
