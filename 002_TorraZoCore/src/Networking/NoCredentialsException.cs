namespace TorraZo.Core.Networking;

/// <summary>
/// Thrown by a connect-header provider when the device has no credentials yet; the WebSocket client
/// skips the connect and backs off until they appear.
/// </summary>
public sealed class NoCredentialsException(string message) : Exception(message);
