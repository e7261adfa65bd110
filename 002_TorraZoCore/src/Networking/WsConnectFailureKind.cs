namespace TorraZo.Core.Networking;

/// <summary>Classifies a WebSocket connect failure for retry policy and outcome recording.</summary>
public enum WsConnectFailureKind
{
    /// <summary>Transport exception or 5xx/handshake-shaped: bounded in-session retry.</summary>
    Retryable,

    /// <summary>401/403 on connect: session terminal, stop immediately.</summary>
    AuthRejected,

    /// <summary>402: session terminal, stop immediately, no render work.</summary>
    SubscriptionRequired,
}
