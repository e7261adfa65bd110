namespace TorraZo.Core.Diagnostics;

/// <summary>Source of recent backend outcomes, oldest first; safe to call concurrently with new records.</summary>
public interface IBackendOutcomeSource
{
    /// <summary>
    /// Ordered oldest first; may be called while outcomes are still being recorded.
    /// </summary>
    IReadOnlyList<BackendOutcome> Snapshot();
}
