/*
 * Carries the update state shown to the user as a status, a localized message key with optional
 * format arguments, optional release details and optional progress. Idle is one shared starting
 * value, and UpdateAvailable builds a snapshot that stores the release details and passes the
 * version text as the single message argument.
 */
using System.Globalization;
using TorraZo.App.Localization;

namespace TorraZo.App.Updater;

internal sealed record UpdateInfo(
    string VersionText,
    string AssetName,
    Uri DownloadUri,
    string Sha256Hex);

internal sealed record UpdateProgress(UpdatePhase Phase, double? Fraction);

internal sealed record UpdateSnapshot(
    UpdateAvailability Status,
    string MessageKey,
    UpdateInfo? Update,
    UpdateProgress? Progress = null,
    object[]? MessageArgs = null)
{
    public static UpdateSnapshot Idle { get; } = new(
        UpdateAvailability.Idle,
        "Update_Idle",
        null);

    /// <summary>
    /// Formats only when MessageArgs holds at least one item, so null or empty arguments return the
    /// lookup as is; UpdateAvailable("2.1", …) formats Update_Available with "2.1".
    /// </summary>
    public string Message =>
        MessageArgs is { Length: > 0 }
            ? string.Format(CultureInfo.CurrentCulture, Strings.Get(MessageKey), MessageArgs)
            : Strings.Get(MessageKey);

    public static UpdateSnapshot UpdateAvailable(string versionText, string assetName, Uri downloadUri, string sha256Hex) =>
        new(
            UpdateAvailability.UpdateAvailable,
            "Update_Available",
            new UpdateInfo(versionText, assetName, downloadUri, sha256Hex),
            null,
            [versionText]);
}
