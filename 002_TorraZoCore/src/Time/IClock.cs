namespace TorraZo.Core.Time;

/// <summary>Injectable clock exposing utc and delays for reconnect tests.</summary>
public interface IClock
{
    /// <summary>Current UTC time.</summary>
    DateTimeOffset UtcNow { get; }

    /// <summary>Asynchronously delays for the given <paramref name="duration"/>.</summary>
    Task Delay(TimeSpan duration, CancellationToken cancellationToken = default);
}
