/*
 * Checks how NicHealthNoticePresenter turns each notice kind into a TrayBalloon or none. MAC
 * updates and failovers give a balloon that names the adapter, or the NoName body when the name is
 * blank. Degraded gives a fixed warning, and link down gives null.
 */
using System.Globalization;
using TorraZo.App.Host;
using TorraZo.App.Localization;
using TorraZo.App.Tray;
using TorraZo.Core.Network;

namespace TorraZo.Tests.Network;

public sealed class NicHealthNoticePresenterTests
{
    /// <summary>
    /// InvariantCulture reads the neutral English resources and formats the same on every machine.
    /// </summary>
    private static readonly CultureInfo En = CultureInfo.InvariantCulture;

    /// <summary>
    /// The failover row passes a whitespace name, which must select the NoName body. MacAutoUpdated
    /// is Info and Failover is Warning.
    /// </summary>
    [Theory]
    [InlineData(NicHealthNoticeKind.MacAutoUpdated, "Balloon_WakeMacUpdated", false, "Ethernet 2")]
    [InlineData(NicHealthNoticeKind.Failover, "Balloon_WakeFailover", true, " ")]
    public void Named_notices_show_their_balloon_with_the_adapter_or_the_NoName_text(
        NicHealthNoticeKind kind, string key, bool warning, string? adapter)
    {
        var balloon = NicHealthNoticePresenter.Present(new NicHealthNotice(kind, adapter), En);

        var body = string.IsNullOrWhiteSpace(adapter)
            ? Strings.Get(key + "_Body_NoName", En)
            : string.Format(En, Strings.Get(key + "_Body", En), adapter);
        Assert.Equal(new TrayBalloon(Strings.Get(key + "_Title", En), body, warning ? TrayBalloonKind.Warning : TrayBalloonKind.Info), balloon);
    }

    [Fact]
    public void Degraded_shows_its_balloon_and_link_down_shows_none()
    {
        Assert.Equal(
            new TrayBalloon(Strings.Get("Balloon_WakeDegraded_Title", En), Strings.Get("Balloon_WakeDegraded_Body", En), TrayBalloonKind.Warning),
            NicHealthNoticePresenter.Present(new NicHealthNotice(NicHealthNoticeKind.DegradedNoCandidate, "Ethernet"), En));
        // LinkDown yields null, so no balloon is shown for it.
        Assert.Null(NicHealthNoticePresenter.Present(new NicHealthNotice(NicHealthNoticeKind.LinkDown, "Ethernet"), En));
    }
}
