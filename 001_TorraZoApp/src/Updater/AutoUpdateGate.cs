using System;
using System.IO;

namespace TorraZo.App.Updater;

// Evaluates whether an auto-updater-driven install of an update
// is allowed under the agent's config gates: `autoUpdateEnabled` (master
// switch) and `maxAutoUpdateVersion` (optional pin).
//
// Pure function, no I/O.
//
// `maxAutoUpdateVersion == null` means "no ceiling". A non-empty value caps
// auto-updates at that version;
// `target > pin` is `SkippedPinned`, `target <= pin` is `Proceed`.
//
// The pin is parsed via `Version.TryParse` after stripping any single leading
// 'v'/'V' (e.g. `"v1.1.5"` → `1.1.5`). An unparseable pin collapses to
// `SkippedPinned`.
internal static class AutoUpdateGate
{
    public static AutoInstallDecision Evaluate(
        bool enabled,
        string? maxAutoUpdateVersion,
        Version target)
    {
        // Disabled wins over any pin, so a disabled config never yields SkippedPinned.
        if (!enabled) return AutoInstallDecision.SkippedDisabled;
        // A whitespace-only pin counts as no ceiling, not as unparseable.
        if (string.IsNullOrWhiteSpace(maxAutoUpdateVersion)) return AutoInstallDecision.Proceed;

        Version? pin = ParsePin(maxAutoUpdateVersion);
        if (pin is null) return AutoInstallDecision.SkippedPinned;

        // Unset Version parts compare lower: pin "1.1" against target 1.1.0 gives SkippedPinned,
        // because 1.1.0 > 1.1.
        return target > pin
            ? AutoInstallDecision.SkippedPinned
            : AutoInstallDecision.Proceed;
    }

    internal static Version? ParsePin(string raw)
    {
        string trimmed = raw.Trim();
        // Only one leading 'v' is stripped, so "vv1.0" fails to parse and pins.
        if (trimmed.StartsWith("v", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed.Substring(1);
        }

        return Version.TryParse(trimmed, out Version? pin) ? pin : null;
    }
}

// Configuration for an `AutoUpdateService` instance. Production defaults: poll at
// most once per week, download into `%APPDATA%\TorraZo\updates\`.
//
// `MaxQuiescenceDefers` bounds how many times the install path may defer
// applying a downloaded package. Default is 3.
internal sealed record AutoUpdateOptions(
    Version CurrentVersion,
    string DownloadDirectory,
    TimeSpan CheckInterval,
    int MaxQuiescenceDefers = 3)
{
    // Production defaults.
    public static AutoUpdateOptions Production(Version currentVersion) =>
        new(
            CurrentVersion: currentVersion,
            DownloadDirectory: Path.Combine(AppPaths.AppDirectory, "updates"),
            CheckInterval: TimeSpan.FromDays(7));
}
