/*
 * Seam for launching a downloaded installer.
 */
namespace TorraZo.App.Updater;

internal interface IUpdateInstallerLauncher
{
    void Launch(string installerPath);
}
