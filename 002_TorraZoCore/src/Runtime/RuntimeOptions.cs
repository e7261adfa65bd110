namespace TorraZo.Core.Runtime;

/// <summary>
/// Tunables of the agent runtime. <see cref="DedupeTtl"/> and <see cref="DedupeMaxEntries"/> bound the
/// replay cache; <see cref="BillingPollInterval"/> applies when the service sends no fallback_poll_seconds.
/// </summary>
public sealed record RuntimeOptions(TimeSpan DedupeTtl, int DedupeMaxEntries, TimeSpan BillingPollInterval)
{
    public static readonly RuntimeOptions Default = new(
        DedupeTtl: TimeSpan.FromHours(24),
        DedupeMaxEntries: 1000,
        BillingPollInterval: TimeSpan.FromMinutes(15));
}
