/*
 * Test clock whose time changes only when UtcNow is set, and whose Delay finishes at once,
 * ignoring duration and cancellation.
 */
using TorraZo.Core.Time;

namespace TorraZo.App.UiTesting;

internal sealed class UiTestClock : IClock
{
    public UiTestClock(DateTimeOffset utcNow)
    {
        UtcNow = utcNow;
    }

    public DateTimeOffset UtcNow { get; set; }

    public Task Delay(TimeSpan duration, CancellationToken cancellationToken = default) => Task.CompletedTask;
}
