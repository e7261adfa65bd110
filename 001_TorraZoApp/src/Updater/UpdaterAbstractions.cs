/*
 * Declares the auto-update pipeline. It fetches the latest release, downloads the asset with
 * progress, runs or launches the installer and keeps a pending or completed breadcrumb. It also
 * raises snapshot changes through the downloading, verifying and launching phases, with
 * auto-install decisions and availability states.
 */
namespace TorraZo.App.Updater;

internal enum AutoInstallDecision
{
    Proceed,
    SkippedDisabled,
    SkippedPinned,
}

internal interface IAutoUpdateService : IAsyncDisposable
{
    /// <summary>
    /// StatusChanged carries an UpdateSnapshot of the same type that Current returns.
    /// </summary>
    event EventHandler<UpdateSnapshot> StatusChanged;

    bool IsEnabled { get; }

    UpdateSnapshot Current { get; }

    Task StartAsync(CancellationToken cancellationToken);
    Task CheckOnceAsync(CancellationToken cancellationToken);
    Task InstallAvailableUpdateAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Write, Read and Clear act on a single breadcrumb rather than a history.
/// </summary>
internal interface IUpdateBreadcrumbStore
{
    void Write(UpdateBreadcrumb breadcrumb);
    UpdateBreadcrumb? Read();
    void Clear();
}

internal enum UpdateAvailability
{
    Idle,
    NoUpdate,
    UpdateAvailable,
    ManualUpdateRequired,
    Installing,
    InstallFailed,
    InstallLaunched,
}

internal enum UpdateBreadcrumbStatus
{
    Pending,
    Completed,
}

internal enum UpdatePhase
{
    Downloading,
    Verifying,
    Launching,
}
