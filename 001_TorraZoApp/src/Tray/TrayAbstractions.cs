/*
 * Declares the tray icon contract and the balloon kinds and icon visual states it displays,
 * including pulsing grey and amber variants.
 */
namespace TorraZo.App.Tray;

internal interface ITrayIcon : IDisposable
{
    void Show();
    void Hide();
    void SetClickAction(Func<Task> onClick);
    void SetMenuActions(TrayMenuActions actions);
    /// <summary>
    /// The visual state and tooltip text are set together in one call.
    /// </summary>
    void SetVisualState(TrayVisualState state, string tooltip);
    void ShowBalloon(string title, string message, TrayBalloonKind kind);
}

internal enum TrayBalloonKind
{
    Info,
    Warning,
    Error,
}

internal enum TrayVisualState
{
    Grey,
    GreyPulse,
    Amber,
    AmberPulse,
    Green,
    Red,
}
