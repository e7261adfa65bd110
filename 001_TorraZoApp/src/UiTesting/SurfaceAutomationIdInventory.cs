/*
 * Groups the automation IDs that UI tests expect to find, one read-only list per window or setup
 * step. LanguagePill and LanguagePillTrigger appear in both the settings list and the setup shell
 * list, so both windows carry the language switcher.
 */
namespace TorraZo.App.UiTesting;

public static class SurfaceAutomationIdInventory
{
    /// <summary>
    /// Covers the whole settings window, including its action buttons and the language pill IDs.
    /// </summary>
    public static readonly IReadOnlyList<string> Settings =
    [
        "SettingsWindow",
        "SettingsScrollViewer",
        "SettingsDeviceName",
        "SettingsStatusText",
        "SettingsMetadataStrip",
        "SettingsAutostart",
        "SettingsAutoUpdate",
        "SettingsRerunSetup",
        "SettingsManageSubscription",
        "SettingsViewLogs",
        "SettingsViewConfigs",
        "SettingsSendDiagnostics",
        "SettingsQuit",
        "LanguagePill",
        "LanguagePillTrigger",
    ];

    /// <summary>
    /// A subset of Settings holding only the action buttons. RerunSetup sits later here than in
    /// Settings, so the two lists do not share an order.
    /// </summary>
    public static readonly IReadOnlyList<string> SettingsActionButtonIds =
    [
        "SettingsManageSubscription",
        "SettingsViewLogs",
        "SettingsViewConfigs",
        "SettingsSendDiagnostics",
        "SettingsRerunSetup",
        "SettingsQuit",
    ];

    public static readonly IReadOnlyList<string> SetupShell =
    [
        "SetupWindow",
        "SetupStepHeading",
        "SetupStepDescription",
        "SetupStepProgress",
        "LanguagePill",
        "LanguagePillTrigger",
    ];

    public static readonly IReadOnlyList<string> SetupActivate =
    [
        "EmailInput",
        "ActivationCodeInput",
        "ActivateSubmit",
        "ActivateExplainer",
        "DashboardLink",
    ];

    public static readonly IReadOnlyList<string> AccountDeleted =
    [
        "AccountDeletedWindow",
        "AccountDeletedQuit",
    ];

    public static readonly IReadOnlyList<string> SetupDiagnostic =
    [
        "DiagnosticHeader",
        "DiagnosticList",
        "DiagnosticContinue",
        "DiagnosticBiosHint",
        "BiosHintSetupGuideLink",
        "SetupGuideLink",
    ];

    public static readonly IReadOnlyList<string> RenderError =
    [
        "RenderErrorWindow",
        "RenderErrorClose",
    ];
}
