/*
 * Starts msiexec /i on the installer and returns without waiting. No quiet flags are passed, so
 * the installer's own UI is shown.
 */
using System.Diagnostics;

namespace TorraZo.App.Updater;

/// <summary>
/// Launches the downloaded release installer through Windows Installer (<c>msiexec /i</c>). The
/// argument shaping is isolated in <see cref="BuildStartInfo"/>.
/// </summary>
internal sealed class MsiUpdateInstallerLauncher : IUpdateInstallerLauncher
{
    /// <summary>
    /// Process.Start can return null, hence ?.Dispose. Disposing releases only the handle and
    /// leaves msiexec running.
    /// </summary>
    public void Launch(string installerPath) => Process.Start(BuildStartInfo(installerPath))?.Dispose();

    internal static ProcessStartInfo BuildStartInfo(string installerPath)
    {
        var msiexec = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");

        return new ProcessStartInfo
        {
            FileName = msiexec,
            UseShellExecute = false,
            ArgumentList = { "/i", installerPath },
        };
    }
}
