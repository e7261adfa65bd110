/*
 * Backs IClock with the live system time in UTC and a real timed wait.
 */
namespace TorraZo.Core.Time;

/// <summary>Real-time implementation of <see cref="IClock"/>.</summary>
public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    /// <summary>
    /// A cancelled token ends the wait early.
    /// </summary>
    public Task Delay(TimeSpan duration, CancellationToken cancellationToken = default)
        => Task.Delay(duration, cancellationToken);
}
