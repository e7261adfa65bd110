/*
 * Runs msiexec /i silently with /qn and /norestart plus SilentRelaunchProperty, and blocks until
 * it exits. The wait is capped at ten minutes. On timeout the process tree is killed and
 * TimedOutExitCode is returned. Cancellation kills the tree from a token callback, which makes
 * WaitForExit return early with whatever exit code the killed process has.
 */
using System.Diagnostics;

namespace TorraZo.App.Updater;

/// <summary>
/// The real <see cref="IMsiExecRunner"/>. Launches msiexec silently with the relaunch property,
/// without the shell. Blocking <see cref="Process.WaitForExit(int)"/> is bounded by a timeout
/// against an installer that never returns, and cancellation kills the process tree.
/// </summary>
internal sealed class MsiExecRunner : IMsiExecRunner
{
    internal const string SilentRelaunchProperty = "WOV_SILENT_RELAUNCH=1";

    /// <summary>Reported when the native process does not exit within <see cref="MaxInstallDuration"/>.</summary>
    internal const int TimedOutExitCode = -2;
    /// <summary>
    /// Converted to 600,000 ms for WaitForExit(int).
    /// </summary>
    private static readonly TimeSpan MaxInstallDuration = TimeSpan.FromMinutes(10);

    private static string MsiExecPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");

    public int Run(string installerPath, CancellationToken cancellationToken)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = MsiExecPath,
                UseShellExecute = false,
            },
        };

        // ArgumentList quotes each entry separately, so an installer path with spaces needs no
        // manual quoting.
        process.StartInfo.ArgumentList.Add("/i");
        process.StartInfo.ArgumentList.Add(installerPath);
        process.StartInfo.ArgumentList.Add("/qn");
        process.StartInfo.ArgumentList.Add("/norestart");
        process.StartInfo.ArgumentList.Add(SilentRelaunchProperty);

        process.Start();

        // The callback is registered only after Start, so it always has a running process to
        // target. If the token is already cancelled, Register runs it at once. The using removes
        // it when Run returns.
        using var registration = cancellationToken.Register(() => TryKill(process));

        if (process.WaitForExit((int)MaxInstallDuration.TotalMilliseconds))
        {
            return process.ExitCode;
        }

        // msiexec may still be running here, so it is killed before the sentinel is returned.
        TryKill(process);
        return TimedOutExitCode;
    }

    /// <summary>
    /// Kills the process tree if it is still alive. The HasExited check and Kill can race with a
    /// normal exit, so InvalidOperationException and Win32Exception are swallowed.
    /// </summary>
    internal static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
        }
    }
}
