/*
 * Starts PowerShell scripts with elevation and opens Control Panel pages, each through the Windows
 * shell. The shell is required here because the "runas" verb only works with UseShellExecute.
 * Because of that, no output can be captured. The only signal back from a script is its exit code,
 * and any non-zero code is raised as an exception.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace TorraZo.App.Setup;

internal sealed class ElevatedProcessLauncher : IElevatedProcessLauncher
{
    public async Task RunPowerShellAsync(string script, CancellationToken cancellationToken = default)
    {
        var startInfo = new ProcessStartInfo("powershell.exe")
        {
            Arguments = "-NoProfile -ExecutionPolicy Bypass -Command \"" +
                        script.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"",
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        };

        using var process = Process.Start(startInfo)
                            ?? throw new InvalidOperationException("Failed to start elevated PowerShell.");
        await process.WaitForExitAsync(cancellationToken);
        // A non-zero exit code is turned into a Win32Exception, whose message is looked up as if
        // the code were a Windows error code.
        if (process.ExitCode != 0)
        {
            throw new Win32Exception(process.ExitCode);
        }
    }

    public void OpenControlPanel(string pageName, string pageArgument)
    {
        // This call neither waits for Control Panel nor checks how it ends.
        Process.Start(new ProcessStartInfo("control.exe")
        {
            Arguments = $"/name {pageName} /page {pageArgument}",
            UseShellExecute = true
        });
    }
}
