using System.Net.NetworkInformation;

namespace TorraZo.Core.Network;

/// <summary><see cref="INetworkChangeNotifier"/> over <see cref="NetworkChange.NetworkAddressChanged"/>.</summary>
public sealed class NetworkChangeNotifier : INetworkChangeNotifier
{
    private readonly object _gate = new();
    private bool _subscribed;

    /// <inheritdoc />
    public event EventHandler? NetworkChanged;

    /// <inheritdoc />
    public void Start()
    {
        lock (_gate)
        {
            if (_subscribed)
            {
                return;
            }

            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            _subscribed = true;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (!_subscribed)
            {
                return;
            }

            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            _subscribed = false;
        }
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e) => NetworkChanged?.Invoke(this, EventArgs.Empty);
}
