/*
 * Runs a PowerShell script without elevation and with no window, and collects both output streams
 * as text. The result comes back as a CommandResult whatever the exit code, so the caller decides
 * what counts as failure. Both streams are read while the process is still running, not after it
 * exits.
 */
using System.Diagnostics;

namespace TorraZo.App.Setup;

internal sealed class PowerShellCommandRunner : ICommandRunner
{
    public async Task<CommandResult> RunPowerShellAsync(string script, CancellationToken cancellationToken = default)
    {
        var startInfo = new ProcessStartInfo("powershell.exe")
        {
            Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" +
                        script.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = new Process { StartInfo = startInfo };
        process.Start();

        // Both reads start before the wait for exit. If the process filled an undrained pipe
        // buffer, it could block forever and never exit.
        var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);

        await process.WaitForExitAsync(cancellationToken);

        var stdout = await stdoutTask;
        var stderr = await stderrTask;

        // A non-zero exit code is returned here, not thrown, unlike in the elevated launcher.
        return new CommandResult(process.ExitCode, stdout, stderr);
    }
}
