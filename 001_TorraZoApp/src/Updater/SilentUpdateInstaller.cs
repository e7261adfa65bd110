/*
 * Repeats silent msiexec runs until one gives a terminal outcome. Each exit code goes through
 * MsiExecExitCode.Classify. Success or failure returns at once. Contention waits the next backoff
 * interval through the injected IClock and tries again, until the schedule runs out. Cancellation
 * is checked before every run and is passed into both the runner and the delay.
 */
using TorraZo.Core.Time;

namespace TorraZo.App.Updater;

/// <summary>The terminal outcome of a bounded silent install sequence.</summary>
internal enum SilentInstallStatus
{
    /// <summary>msiexec succeeded (0 or 3010).</summary>
    Succeeded,

    /// <summary>msiexec reported a genuine failure; nothing will auto-retry.</summary>
    Failed,

    /// <summary>Another install held the lock on every retry; the retry schedule is exhausted.</summary>
    ContentionExhausted,
}

/// <summary>The outcome of one <see cref="SilentUpdateInstaller.InstallAsync"/> run and its attempt count.</summary>
internal sealed record SilentInstallResult(SilentInstallStatus Status, int LastExitCode, int Attempts);

/// <summary>
/// Drives the silent msiexec install with a bounded schedule for the one transient case — the Windows
/// Installer mutex held by a simultaneous install (1618) or MSI service busy (1601). Every
/// other exit code maps to a non-retryable terminal outcome, so a bounded schedule can never spin on a
/// process that will not run.
/// </summary>
internal sealed class SilentUpdateInstaller
{
    /// <summary>
    /// The intervals are used in order after the 1st to 4th contended attempts, giving at most 225
    /// seconds of waiting across 5 runs.
    /// </summary>
    private static readonly TimeSpan[] BackoffSchedule =
    {
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
        TimeSpan.FromSeconds(120),
    };

    private readonly IMsiExecRunner _runner;
    private readonly IClock _clock;

    public SilentUpdateInstaller(IMsiExecRunner runner, IClock clock)
    {
        _runner = runner;
        _clock = clock;
    }

    /// <summary>Total attempts allowed: the initial run plus one per backoff interval.</summary>
    public int MaxAttempts => BackoffSchedule.Length + 1;

    public async Task<SilentInstallResult> InstallAsync(string installerPath, CancellationToken cancellationToken)
    {
        var attempts = 0;
        var lastExit = 0;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            lastExit = _runner.Run(installerPath, cancellationToken);
            attempts++;

            switch (MsiExecExitCode.Classify(lastExit))
            {
                case MsiExecOutcome.Succeeded:
                    return new SilentInstallResult(SilentInstallStatus.Succeeded, lastExit, attempts);

                case MsiExecOutcome.Failed:
                    return new SilentInstallResult(SilentInstallStatus.Failed, lastExit, attempts);

                case MsiExecOutcome.RetryableContention:
                    // The waitIndex equals the number of waits already taken. For example, the 1st
                    // contended run gives index 0 (15 s), and the 4th gives index 3 (120 s). The
                    // 5th gives index 4, which is at least Length, so it returns
                    // ContentionExhausted with Attempts = 5.
                    var waitIndex = attempts - 1;

                    if (waitIndex >= BackoffSchedule.Length)
                    {
                        return new SilentInstallResult(SilentInstallStatus.ContentionExhausted, lastExit, attempts);
                    }

                    await _clock.Delay(BackoffSchedule[waitIndex], cancellationToken).ConfigureAwait(false);
                    // This break leaves only the switch, so the while loop runs msiexec again.
                    break;

                default:
                    return new SilentInstallResult(SilentInstallStatus.Failed, lastExit, attempts);
            }
        }
    }
}
