using System.Windows;

namespace TorraZo.App.Host;

// WPF UI-thread implementation of IUiDispatcher backed by WPF application's Dispatcher.
internal sealed class WpfUiDispatcher : IUiDispatcher
{
    public Task InvokeAsync(Action action) =>
        Application.Current.Dispatcher.InvokeAsync(action).Task;

    /// <summary>
    /// Unwrap makes the returned task complete when the async action finishes, not when it starts.
    /// </summary>
    public Task InvokeAsync(Func<Task> action) =>
        Application.Current.Dispatcher.InvokeAsync(action).Task.Unwrap();
}
