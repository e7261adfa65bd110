/*
 * Exits by shutting down the current WPF application.
 */
using System.Windows;

namespace TorraZo.App.Host;

internal sealed class WpfAppLifetime : IAppLifetime
{
    public void Exit() => Application.Current.Shutdown();
}
