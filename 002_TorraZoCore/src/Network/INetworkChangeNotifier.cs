namespace TorraZo.Core.Network;

/// <summary>Source of host network change notifications.</summary>
public interface INetworkChangeNotifier : IDisposable
{
    /// <summary>Raised when the host's network address information changes.</summary>
    event EventHandler? NetworkChanged;

    /// <summary>Begin receiving network change notifications.</summary>
    void Start();
}
