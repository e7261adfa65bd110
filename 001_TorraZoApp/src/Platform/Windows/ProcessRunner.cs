using System.ComponentModel;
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
            Kill(process);
            cancellationToken.ThrowIfCancellationRequested();
            return new ProcessResult(-1, string.Empty, TimedOut: true);
        }

        return new ProcessResult(process.ExitCode, stdoutTask.GetAwaiter().GetResult());
    }

    /// <summary>
    /// A process that exits between the wait and the kill is already gone, which is what the kill wanted.
    /// </summary>
    private static void Kill(Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
        }
    }
}
