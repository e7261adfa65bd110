using TorraZo.App.Tray;

namespace TorraZo.App.Host;

// Localized tray balloon payload.
internal sealed record TrayBalloon(
    string Title,
    string Body,
    TrayBalloonKind Kind);
