/*
 * Tests the background executor directly. A unique identifier is refused while its work is blocked
 * and is free again once that work ends. An exception thrown by the action reaches the error
 * callback as the same object.
 */
using QuaraNo.Cms.MonitorExecution;
using Xunit;

namespace QuaraNo.Cms.Signals.Tests;

public class MonitorExecutionServiceTests
{
    [Fact]
    public async Task UniqueExecutionRefusesARunningIdentifierUntilItEnds()
    {
        var service = new CmsMonitorExecutionService();
        var gate = new ManualResetEventSlim();
        // The gate keeps the first action running, so "job" stays claimed.
        var first = service.ExecuteAsync(new() { Identifier = "job", UniqueExecution = true, Action = () => gate.Wait() });

        var secondRan = false;
        // Refused on the caller's thread, not in the returned task.
        Assert.IsType<InvalidOperationException>(Record.Exception(() =>
        {
            service.ExecuteAsync(new() { Identifier = "job", UniqueExecution = true, Action = () => secondRan = true });
        }));

        gate.Set();
        // Awaiting the first task lets its finally release "job" before the third run claims it.
        await first;
        Assert.False(secondRan);

        var third = false;
        await service.ExecuteAsync(new() { Identifier = "job", UniqueExecution = true, Action = () => third = true });
        Assert.True(third);
    }

    [Fact]
    public async Task ExceptionOfActionGoesToError()
    {
        var failure = new Exception("failed");
        Exception? received = null;
        // This await completes normally because the exception is caught inside the task.
        await new CmsMonitorExecutionService().ExecuteAsync(new() { Action = () => throw failure, Error = ex => received = ex });
        Assert.Same(failure, received);
    }
}
