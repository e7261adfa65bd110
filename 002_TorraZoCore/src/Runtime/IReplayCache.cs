namespace TorraZo.Core.Runtime;

/// <summary>Narrow command-identity cache the revoke listener consults before dispatching revoke/shutdown signals.</summary>
public interface IReplayCache
{
    /// <summary>
    /// Consulted before dispatch; Remove lets a command id be accepted again.
    /// </summary>
    bool TryAdd(string commandId);

    bool Remove(string commandId);
}
