/*
 * Turns a NIC health notice into a localized tray balloon. MacAutoUpdated gives an Info balloon,
 * while Failover and DegradedNoCandidate give Warning balloons. Any other kind returns null.
 */
using System.Globalization;
using TorraZo.App.Localization;
using TorraZo.App.Tray;
using TorraZo.Core.Network;

namespace TorraZo.App.Host;

// Maps NIC health notices to localized tray balloons; other kinds show nothing.
internal static class NicHealthNoticePresenter
{
    public static TrayBalloon? Present(NicHealthNotice notice, CultureInfo? culture = null)
    {
        // A blank or whitespace-only name becomes null, so Format chooses the _NoName text instead
        // of inserting an empty name.
        var adapter = string.IsNullOrWhiteSpace(notice.AdapterName) ? null : notice.AdapterName;

        return notice.Kind switch
        {
            NicHealthNoticeKind.MacAutoUpdated => new TrayBalloon(
                Strings.Get("Balloon_WakeMacUpdated_Title", culture),
                Format("Balloon_WakeMacUpdated_Body", culture, adapter),
                TrayBalloonKind.Info),

            NicHealthNoticeKind.Failover => new TrayBalloon(
                Strings.Get("Balloon_WakeFailover_Title", culture),
                Format("Balloon_WakeFailover_Body", culture, adapter),
                TrayBalloonKind.Warning),

            NicHealthNoticeKind.DegradedNoCandidate => new TrayBalloon(
                Strings.Get("Balloon_WakeDegraded_Title", culture),
                Strings.Get("Balloon_WakeDegraded_Body", culture),
                TrayBalloonKind.Warning),

            _ => null
        };
    }

    /// <summary>
    /// With adapter "Ethernet", Balloon_WakeFailover_Body is used as a format template with
    /// "Ethernet" as argument {0}. With a null adapter, Balloon_WakeFailover_Body_NoName is
    /// returned as it is. Formatting uses the given culture, or the current culture when none is
    /// given.
    /// </summary>
    private static string Format(string key, CultureInfo? culture, string? adapter) =>
        adapter is null
            ? Strings.Get(key + "_NoName", culture)
            : string.Format(
                culture ?? CultureInfo.CurrentCulture,
                Strings.Get(key, culture),
                adapter);
}
