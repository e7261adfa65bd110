/*
 * Declares the Windows network readers used to find wake-capable adapters: interface snapshots,
 * WMI adapter queries, a timed cancellable process runner and the wake-key query. A shutdown API
 * enables the privilege and then exits Windows with a reason.
 */
using Microsoft.Win32;

namespace TorraZo.App.Platform.Windows;

internal interface INetworkInterfaceSnapshotReader
{
    IReadOnlyList<NetworkInterfaceSnapshot> GetAll();
}

internal interface IWmiNetworkAdapterReader
{
    IReadOnlyList<WmiNetworkAdapterSnapshot> Query();
}

internal interface IProcessRunner
{
    /// <summary>
    /// The timeout bounds a single run and is separate from the cancellation token.
    /// </summary>
    ProcessResult Run(string fileName, string arguments, TimeSpan timeout, CancellationToken cancellationToken = default);
}

internal interface INetworkAdapterWakeReader
{
    WakeReaderResult QueryWakeCapableKeys(CancellationToken cancellationToken = default);
}

internal interface IWindowsShutdownApi
{
    void EnableShutdownPrivilege();
    void ExitWindowsForShutdown(string reason);
}
