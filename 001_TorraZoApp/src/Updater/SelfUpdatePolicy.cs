/*
 * Decides whether the self-updater may run. It requires an unpackaged, non-Store build with no
 * opt-out set in the environment. IsStoreBuild is fixed at false, so in practice the result
 * depends on PackageIdentity.IsPackaged and WOV_DISABLE_SELF_UPDATE.
 */
using TorraZo.App.Platform.Windows;

namespace TorraZo.App.Updater;

/// <summary>
/// Gates whether the in-app self-updater runs at all: only for unpackaged, non-Store builds that
/// have not disabled it through the environment.
/// </summary>
internal static class SelfUpdatePolicy
{
    public static bool IsStoreBuild => false;

    public static bool IsSelfUpdaterEnabled =>
        ShouldEnableSelfUpdater(PackageIdentity.IsPackaged, IsStoreBuild, IsDisabledByEnv);

    /// <summary>Set <c>WOV_DISABLE_SELF_UPDATE</c> to <c>1</c> or <c>true</c> to disable self-update.</summary>
    internal static bool IsDisabledByEnv
    {
        get
        {
            var raw = Environment.GetEnvironmentVariable("WOV_DISABLE_SELF_UPDATE");

            if (string.IsNullOrEmpty(raw))
            {
                return false;
            }

            // Only an exact "1" or "true" in any letter case disables the updater. "TRUE" disables
            // it, while " 1", "yes" or "0" leave it enabled.
            return string.Equals(raw, "1", StringComparison.Ordinal) ||
                   string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
        }
    }

    internal static bool ShouldEnableSelfUpdater(bool isPackaged, bool isStoreBuild, bool disabledByEnv) =>
        !isPackaged && !isStoreBuild && !disabledByEnv;
}
