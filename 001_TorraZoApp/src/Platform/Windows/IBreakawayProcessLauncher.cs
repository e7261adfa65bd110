/*
 * Declares the contract for launching a process from a file name and arguments.
 */
namespace TorraZo.App.Platform.Windows;

internal interface IBreakawayProcessLauncher
{
    void Launch(string fileName, string arguments);
}
