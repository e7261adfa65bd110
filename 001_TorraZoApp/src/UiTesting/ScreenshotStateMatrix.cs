/*
 * Lists the screenshot states a UI test run covers, pairing each output file name with the surface
 * it shows and a hand-built mirror flag. Every surface in the required list has at least one state
 * in the full list, so a check that each required surface gets a screenshot can be met from it.
 * The file names start with a sort prefix that runs roughly in step order, from the language pill
 * through setup, tray and settings to the account-deleted modal. Both lists are static and
 * read-only, so tests share one fixed ordering.
 */
namespace TorraZo.App.UiTesting;

public static class ScreenshotStateMatrix
{
    /// <summary>
    /// Holds 34 states in prefix order. The hand-built mirror flag is set on the language pill,
    /// setup and tray entries (00 through 11) and left at its false default for all settings and
    /// account-deleted entries. Two settings names share the 16i prefix, so a prefix is not unique
    /// and the full file name is what tells states apart.
    /// </summary>
    public static readonly IReadOnlyList<State> All =
    [
        new("00-language-pill.png", ScreenshotSurface.LanguagePill, UsesHandBuiltMirror: true),
        new("01-activate-ready.png", ScreenshotSurface.SetupActivate, UsesHandBuiltMirror: true),
        new("02-activate-invalid-code.png", ScreenshotSurface.SetupActivate, UsesHandBuiltMirror: true),
        new("03-adapter-multiple-ethernet.png", ScreenshotSurface.SetupAdapter, UsesHandBuiltMirror: true),
        new("04-adapter-wifi-warning.png", ScreenshotSurface.SetupAdapter, UsesHandBuiltMirror: true),
        new("05-adapter-empty-state.png", ScreenshotSurface.SetupAdapter, UsesHandBuiltMirror: true),
        new("05a-adapter-manual-mac-valid.png", ScreenshotSurface.SetupAdapter, UsesHandBuiltMirror: true),
        new("05b-adapter-manual-mac-invalid.png", ScreenshotSurface.SetupAdapter, UsesHandBuiltMirror: true),
        new("06-register-auto-skip-banner.png", ScreenshotSurface.SetupRegister, UsesHandBuiltMirror: true),
        new("07-register-device-limit-error.png", ScreenshotSurface.SetupRegister, UsesHandBuiltMirror: true),
        new("08-diagnostics-loading.png", ScreenshotSurface.SetupDiagnostic, UsesHandBuiltMirror: true),
        new("09-diagnostics-all-green.png", ScreenshotSurface.SetupDiagnostic, UsesHandBuiltMirror: true),
        new("10-diagnostics-fixes-and-hints.png", ScreenshotSurface.SetupDiagnostic, UsesHandBuiltMirror: true),
        new("11-tray-state-matrix.png", ScreenshotSurface.Tray, UsesHandBuiltMirror: true),
        new("16-settings-window.png", ScreenshotSurface.Settings),
        new("16a-settings-update-available.png", ScreenshotSurface.Settings),
        new("16b-settings-manual-update-required.png", ScreenshotSurface.Settings),
        new("16c-settings-update-blocked.png", ScreenshotSurface.Settings),
        new("16d-settings-installer-launched.png", ScreenshotSurface.Settings),
        new("16e-settings-disconnected.png", ScreenshotSurface.Settings),
        new("16f-settings-update-installing-download.png", ScreenshotSurface.Settings),
        new("16g-settings-update-installing-verifying.png", ScreenshotSurface.Settings),
        new("16h-settings-diagnostics-sending.png", ScreenshotSurface.Settings),
        new("16i-settings-diagnostics-sent.png", ScreenshotSurface.Settings),
        new("16i-settings-paused-on-free.png", ScreenshotSurface.Settings),
        new("16j-settings-payment-attention.png", ScreenshotSurface.Settings),
        new("16k-settings-free-plan.png", ScreenshotSurface.Settings),
        new("16l-settings-store-channel.png", ScreenshotSurface.Settings),
        new("16m-settings-relay-default-off.png", ScreenshotSurface.Settings),
        new("16n-settings-relay-pending.png", ScreenshotSurface.Settings),
        new("16o-settings-relay-success.png", ScreenshotSurface.Settings),
        new("16p-settings-relay-cap-denied.png", ScreenshotSurface.Settings),
        new("16q-settings-relay-reconnect-failed.png", ScreenshotSurface.Settings),
        new("17-account-deleted-modal.png", ScreenshotSurface.AccountDeleted),
    ];

    /// <summary>
    /// Holds eight surfaces, each of which appears at least once in All. The order here differs
    /// from the order surfaces first appear in All.
    /// </summary>
    public static readonly IReadOnlyList<ScreenshotSurface> RequiredSurfaces =
    [
        ScreenshotSurface.Settings,
        ScreenshotSurface.SetupActivate,
        ScreenshotSurface.SetupAdapter,
        ScreenshotSurface.SetupRegister,
        ScreenshotSurface.SetupDiagnostic,
        ScreenshotSurface.LanguagePill,
        ScreenshotSurface.Tray,
        ScreenshotSurface.AccountDeleted,
    ];

    /// <summary>
    /// The mirror flag defaults to false, so entries that omit it, such as every settings state,
    /// read as false.
    /// </summary>
    public sealed record State(string FileName, ScreenshotSurface Surface, bool UsesHandBuiltMirror = false);
}
