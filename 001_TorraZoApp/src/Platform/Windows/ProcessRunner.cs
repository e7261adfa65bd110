using System.Diagnostics;

namespace TorraZo.App.Platform.Windows;

/// <summary>
/// Runs a program with no window, captures its standard output, and kills it (with its children) when the
/// timeout passes or the token is cancelled.
/// </summary>
internal sealed class ProcessRunner : IProcessRunner
{
    public ProcessResult Run(string fileName, string arguments, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(fileName, arguments)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };
        process.Start();

        // Output is read while the process runs, so a full pipe buffer cannot stall it.
        var stdoutTask = process.StandardOutput.ReadToEndAsync(CancellationToken.None);

        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            process.WaitForExitAsync(timeoutSource.Token).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            TorraZo.App.Updater.MsiExecRunner.TryKill(process);
            cancellationToken.ThrowIfCancellationRequested();
            return new ProcessResult(-1, string.Empty, TimedOut: true);
        }

        return new ProcessResult(process.ExitCode, stdoutTask.GetAwaiter().GetResult());
    }
}
