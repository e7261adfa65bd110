using TorraZo.App.Host;

namespace TorraZo.App.Tray;

/// <summary>
/// Shows <see cref="AccountDeletedWindow"/> without blocking the dispatcher; the task completes when the
/// window closes (only its Quit button closes it). Must be called on the UI thread.
/// </summary>
internal sealed class AccountDeletedDialogService : IAccountDeletedDialogService
{
    public Task ShowAsync()
    {
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var window = new AccountDeletedWindow();
        window.Closed += (_, _) => closed.TrySetResult();
        window.Show();
        window.Activate();
        return closed.Task;
    }
}
