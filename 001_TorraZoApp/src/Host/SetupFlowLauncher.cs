using TorraZo.App.Setup;
using TorraZo.Core.Time;

namespace TorraZo.App.Host;

// Requests the Setup window (Activation/AdapterRecovery), reusing an open window.
internal sealed class SetupFlowLauncher : ISetupFlowLauncher
{
    private readonly SetupWindowFactory _windowFactory;
    private readonly ISetupProgressStore _progressStore;
    private readonly IClock _clock;
    private SetupWindow? _window;

    public SetupFlowLauncher(
        SetupWindowFactory windowFactory,
        ISetupProgressStore progressStore,
        IClock clock)
    {
        _windowFactory = windowFactory;
        _progressStore = progressStore;
        _clock = clock;
    }

    /// <summary>
    /// Returns once the window is shown, without waiting for Finish or close.
    /// </summary>
    public Task LaunchAsync(SetupLaunchMode mode, Func<Task> onCompleted, Func<Task>? onAbandoned = null)
    {
        // A request while the window is open only brings it forward. That request's mode
        // preparation and callbacks are ignored.
        if (_window is { IsLoaded: true })
        {
            _window.Activate();
            return Task.CompletedTask;
        }

        // Explicit preparation for each launch mode (never an unconditional
        // delete-then-recreate):
        switch (mode)
        {
            case SetupLaunchMode.Activate:
                // Start the tutorial from the beginning even if a
                // previous run's progress was orphaned on disk.
                _progressStore.Delete();
                break;
            case SetupLaunchMode.AdapterRecovery:
                // Overwrite the previous run's progress with a fresh snapshot
                // stamped with the current time.
                _progressStore.Save(
                    new SetupProgressSnapshot(SetupScreenId.Activate, null, null, _clock.UtcNow));
                break;
        }

        // Completed distinguishes Finish from window close/abandon
        bool completed = false;
        // completed is set before onCompleted runs, so closing the window after Finish never
        // triggers onAbandoned.
        var window = _windowFactory.Create(
            async () =>
            {
                completed = true;
                await onCompleted();
            });
        _window = window;
        window.Closed += (_, _) =>
        {
            // Clears the field only if it still holds this window, so a late Closed event from an
            // older window cannot drop a newer one.
            if (ReferenceEquals(_window, window))
            {
                _window = null;
            }

            if (!completed && onAbandoned is not null)
            {
                // Not awaited. The abandon callback runs after the window is gone.
                _ = onAbandoned();
            }
        };
        window.Show();
        window.Activate();
        return Task.CompletedTask;
    }
}
