/*
 * Sorts msiexec exit codes into three outcomes. Only the retryable group sends
 * SilentUpdateInstaller into another attempt. For example, 3010 gives Succeeded, 1618 gives
 * RetryableContention, and 1603 or the runner's timeout code -2 gives Failed.
 */
namespace TorraZo.App.Updater;

/// <summary>How the silent updater treats one msiexec exit code.</summary>
internal enum MsiExecOutcome
{
    Succeeded,
    RetryableContention,
    Failed,
}

/// <summary>
/// Maps a raw msiexec exit code to how the silent updater must treat it. Kept pure — no Process
/// or IO. A bounded retry may only wrap <see cref="MsiExecOutcome.RetryableContention"/>: classifying
/// a genuine failure as retryable would retry an install that will never succeed.
/// </summary>
internal static class MsiExecExitCode
{
    // 0 fresh success and 3010 success-with-reboot-required are both completed installs.
    internal const int Success = 0;
    internal const int SuccessRebootRequired = 3010;

    // transient contention: another install holds the Windows Installer mutex (1618) or the MSI service
    // is busy (1601).
    internal const int AnotherInstallInProgress = 1618;
    internal const int ServiceUnavailable = 1601;

    // genuine failures: explicit cancel, fatal error, anything unrecognized.
    internal const int UserCancelled = 1602;
    internal const int FatalError = 1603;

    /// <summary>
    /// UserCancelled and FatalError have no arm of their own. Like any other unlisted code, they
    /// reach the discard arm and give Failed.
    /// </summary>
    public static MsiExecOutcome Classify(int exitCode) => exitCode switch
    {
        Success or SuccessRebootRequired => MsiExecOutcome.Succeeded,
        AnotherInstallInProgress or ServiceUnavailable => MsiExecOutcome.RetryableContention,
        _ => MsiExecOutcome.Failed,
    };
}
