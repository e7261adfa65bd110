namespace TorraZo.Core.Diagnostics;

/// <summary>Whether a backend outcome was an authoritative API call result or a transport (WebSocket connect) result.</summary>
public enum BackendOutcomeKind
{
    /// <summary>
    /// ApiCall outcomes are authoritative results; WebSocketConnect reflects transport only.
    /// </summary>
    ApiCall,

    WebSocketConnect,
}
