using System.Net.NetworkInformation;

namespace TorraZo.Core.Network;

/// <summary><see cref="INetworkChangeNotifier"/> over <see cref="NetworkChange.NetworkAddressChanged"/>.</summary>
public sealed class NetworkChangeNotifier : INetworkChangeNotifier
{
    /// <inheritdoc />
    public event EventHandler? NetworkChanged;

    /// <inheritdoc />
    public void Start() => NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;

    public void Dispose() => NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;

    private void OnNetworkAddressChanged(object? sender, EventArgs e) => NetworkChanged?.Invoke(this, EventArgs.Empty);
}
