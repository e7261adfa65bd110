/*
 * Allows one running copy of the app per Windows user by taking a named mutex keyed on the user's
 * SID. The public Acquire plugs Windows implementations into the testable overload. That overload
 * builds the name, and when the mutex already existed it shows a notice and exits with code 0. The
 * returned lease must stay alive while the app runs, and disposing it releases the mutex.
 */
using System;
using System.Threading;
using TorraZo.App.Localization;

namespace TorraZo.App;

public static class SingleInstanceGuard
{
    public static IDisposable Acquire()
    {
        return Acquire(
            new WindowsMutexFactory(),
            new WindowsUserSidProvider(),
            new MessageBoxToastNotifier(),
            new EnvironmentProcessExitHandler());
    }

    internal static IMutexLease Acquire(
        IMutexFactory mutexFactory,
        IUserSidProvider userSidProvider,
        IToastNotifier toastNotifier,
        IProcessExitHandler processExitHandler)
    {
        ArgumentNullException.ThrowIfNull(mutexFactory);
        ArgumentNullException.ThrowIfNull(userSidProvider);
        ArgumentNullException.ThrowIfNull(toastNotifier);
        ArgumentNullException.ThrowIfNull(processExitHandler);

        // If there is no SID, the name falls back to "unknown", so every such user shares one
        // mutex.
        string userSid = userSidProvider.GetCurrentUserSid() ?? "unknown";
        // The Global\ prefix makes the name visible across Windows sessions, so the same user in
        // two sessions still gets one instance.
        IMutexLease lease = mutexFactory.Create($@"Global\TorraZo.App.{userSid}");

        if (!lease.WasCreated)
        {
            toastNotifier.Show(
                Strings.Get("AlreadyRunning_Title"),
                Strings.Get("AlreadyRunning_Body"));

            processExitHandler.Exit(0);
        }

        return lease;
    }
}

internal sealed class WindowsMutexFactory : IMutexFactory
{
    public IMutexLease Create(string name)
    {
        // An existing mutex is opened without ownership even though initiallyOwned is true.
        Mutex mutex = new(initiallyOwned: true, name, out bool createdNew);
        return new WindowsMutexLease(mutex, createdNew);
    }
}

internal sealed class WindowsMutexLease : IMutexLease
{
    private readonly Mutex _mutex;

    public WindowsMutexLease(Mutex mutex, bool wasCreated)
    {
        _mutex = mutex;
        WasCreated = wasCreated;
    }

    public bool WasCreated { get; }

    public void Dispose()
    {
        // ReleaseMutex runs only when this lease owns the mutex, and only on the thread that
        // created it; otherwise it throws.
        if (WasCreated)
        {
            _mutex.ReleaseMutex();
        }

        _mutex.Dispose();
    }
}

internal sealed class WindowsUserSidProvider : IUserSidProvider
{
    public string? GetCurrentUserSid()
    {
        return System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value;
    }
}

internal sealed class MessageBoxToastNotifier : IToastNotifier
{
    public void Show(string title, string message)
    {
        System.Windows.MessageBox.Show(
            message,
            title,
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);
    }
}

internal sealed class EnvironmentProcessExitHandler : IProcessExitHandler
{
    public void Exit(int exitCode)
    {
        Environment.Exit(exitCode);
    }
}
