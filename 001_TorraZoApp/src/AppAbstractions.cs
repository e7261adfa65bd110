/*
 * Declares process-level seams for named mutex leases, process exit, toast notifications and the
 * current user's SID, so implementations can be swapped.
 */
namespace TorraZo.App;

internal interface IMutexFactory
{
    IMutexLease Create(string name);
}

internal interface IMutexLease : IDisposable
{
    bool WasCreated { get; }
}

internal interface IProcessExitHandler
{
    void Exit(int exitCode);
}

internal interface IToastNotifier
{
    void Show(string title, string message);
}

internal interface IUserSidProvider
{
    string GetCurrentUserSid();
}
