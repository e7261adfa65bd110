/*
 * Lists the UI surfaces that can be captured as screenshots in UI tests.
 */
namespace TorraZo.App.UiTesting;

public enum ScreenshotSurface
{
    Settings,
    SetupActivate,
    SetupAdapter,
    SetupRegister,
    SetupDiagnostic,
    LanguagePill,
    Tray,
    AccountDeleted,
    RenderError,
}
