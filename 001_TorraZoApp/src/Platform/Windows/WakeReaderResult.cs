namespace TorraZo.App.Platform.Windows;

/// <summary>
/// Outcome of one wake-capability query: the keys (device names or instance ids) of the devices that can
/// wake the PC, or the reason the query failed.
/// </summary>
internal sealed record WakeReaderResult(
    bool Succeeded,
    IReadOnlySet<string> WakeCapableKeys,
    string? FailureReason = null)
{
    /// <summary>Keys compare case-insensitively.</summary>
    public static WakeReaderResult Success(IEnumerable<string> keys) =>
        new(true, new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase));

    public static WakeReaderResult Failure(string reason) =>
        new(false, new HashSet<string>(StringComparer.OrdinalIgnoreCase), reason);
}
