namespace TorraZo.Core.Networking;

/// <summary>
/// Builds the agent WebSocket endpoint from the backend URL: <c>http</c> becomes <c>ws</c>,
/// <c>https</c> becomes <c>wss</c>, and <c>/agent/ws</c> is appended to any base path.
/// </summary>
public static class WebSocketUrlBuilder
{
    public static Uri Build(string backendUrl)
    {
        var backend = new Uri(backendUrl, UriKind.Absolute);
        // Query and fragment of the backend URL are dropped; the port is kept as given.
        var builder = new UriBuilder(backend)
        {
            Scheme = backend.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
            Path = backend.AbsolutePath.TrimEnd('/') + "/agent/ws",
            Query = string.Empty,
            Fragment = string.Empty,
        };
        return builder.Uri;
    }
}
