using System.Globalization;
using System.Resources;

namespace TorraZo.App.Localization;

/// <summary>
/// The program's string tables (Strings.resx and one Strings.TAG.resx per supported language). English is the
/// fallback; a key no table holds reads as the key itself.
/// </summary>
public static class Strings
{
    /// <summary>The tables themselves; <c>--diagnose-i18n</c> reads each culture's own.</summary>
    internal static readonly ResourceManager Resources = new(typeof(Strings).FullName!, typeof(Strings).Assembly);

    public const string Settings_Billing_Attention_Message = nameof(Settings_Billing_Attention_Message);
    public const string Settings_Billing_Attention_Title = nameof(Settings_Billing_Attention_Title);
    public const string Settings_Billing_Paused_Message = nameof(Settings_Billing_Paused_Message);
    public const string Settings_Billing_Paused_Title = nameof(Settings_Billing_Paused_Title);
    public const string Settings_DeviceName_Fallback = nameof(Settings_DeviceName_Fallback);
    public const string Settings_Diagnostics_Collecting = nameof(Settings_Diagnostics_Collecting);
    public const string Settings_Diagnostics_SavedLocally = nameof(Settings_Diagnostics_SavedLocally);
    public const string Settings_Diagnostics_Sent = nameof(Settings_Diagnostics_Sent);
    public const string Settings_Diagnostics_Uploading = nameof(Settings_Diagnostics_Uploading);
    public const string Settings_Diagnostics_Working = nameof(Settings_Diagnostics_Working);
    public const string Settings_Greeting = nameof(Settings_Greeting);
    public const string Settings_MetaStrip_FreePlan = nameof(Settings_MetaStrip_FreePlan);
    public const string Settings_MetaStrip_FullPlan = nameof(Settings_MetaStrip_FullPlan);
    public const string Settings_MetaStrip_SignedInAs = nameof(Settings_MetaStrip_SignedInAs);
    public const string Settings_RelayElection_CapDenied = nameof(Settings_RelayElection_CapDenied);
    public const string Settings_RelayElection_CleanBreak = nameof(Settings_RelayElection_CleanBreak);
    public const string Settings_RelayElection_Enabled = nameof(Settings_RelayElection_Enabled);
    public const string Settings_RelayElection_Failed = nameof(Settings_RelayElection_Failed);
    public const string Settings_RelayElection_Pending = nameof(Settings_RelayElection_Pending);
    public const string Settings_RelayElection_PendingRelease = nameof(Settings_RelayElection_PendingRelease);
    public const string Settings_RelayElection_ReconnectFailed = nameof(Settings_RelayElection_ReconnectFailed);
    public const string Settings_Status_Connected = nameof(Settings_Status_Connected);
    public const string Settings_Status_Connecting = nameof(Settings_Status_Connecting);
    public const string Settings_Status_FreePlan = nameof(Settings_Status_FreePlan);
    public const string Settings_Status_Offline = nameof(Settings_Status_Offline);
    public const string Settings_Status_Reconnecting = nameof(Settings_Status_Reconnecting);
    public const string Settings_Status_SetupNeeded = nameof(Settings_Status_SetupNeeded);
    public const string Settings_Status_SignInRequired = nameof(Settings_Status_SignInRequired);
    public const string Settings_Status_Unknown = nameof(Settings_Status_Unknown);
    public const string Settings_Update_Available_Title = nameof(Settings_Update_Available_Title);
    public const string Settings_Update_Failed_Title = nameof(Settings_Update_Failed_Title);
    public const string Settings_Update_Installing_Title = nameof(Settings_Update_Installing_Title);
    public const string Settings_Update_Launched_Title = nameof(Settings_Update_Launched_Title);
    public const string Settings_Update_ManualRequired_Title = nameof(Settings_Update_ManualRequired_Title);
    public const string Settings_Update_Unknown_Title = nameof(Settings_Update_Unknown_Title);

    /// <summary>The text for <paramref name="key"/> in the current UI culture.</summary>
    public static string Get(string key) => Get(key, null);

    /// <summary>The text for <paramref name="key"/> in <paramref name="culture"/> (null: the current UI culture).</summary>
    public static string Get(string key, CultureInfo? culture) =>
        Resources.GetString(key, culture ?? CultureInfo.CurrentUICulture) ?? key;
}
