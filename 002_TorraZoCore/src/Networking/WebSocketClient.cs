using System.Net;
using TorraZo.Core.Time;

namespace TorraZo.Core.Networking;

/// <summary>
/// Keeps the agent's WebSocket session: connects with the provided URL and headers, hands each received
/// message to the caller's handler, and after a drop or a retryable connect failure connects again with a
/// bounded backoff through <see cref="IClock"/>. A session ends when it is cancelled or when a connect
/// failure is terminal (<see cref="WsConnectFailureKind"/>).
/// </summary>
public sealed class WebSocketClient
{
    private static readonly TimeSpan InitialBackoff = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(30);

    private readonly Func<Uri> _urlProvider;
    private readonly Func<IWebSocketTransport> _transportFactory;
    private readonly IClock _clock;
    private readonly Action<Exception>? _onProviderError;
    private readonly Action<Exception>? _onHandlerError;
    private readonly Func<IReadOnlyDictionary<string, string>>? _extraHeadersProvider;
    private volatile IWebSocketTransport? _current;

    public WebSocketClient(
        Func<Uri> urlProvider,
        Func<IWebSocketTransport> transportFactory,
        IClock clock,
        Action<Exception>? onProviderError = null,
        Action<Exception>? onHandlerError = null,
        Func<IReadOnlyDictionary<string, string>>? extraHeadersProvider = null)
    {
        _urlProvider = urlProvider;
        _transportFactory = transportFactory;
        _clock = clock;
        _onProviderError = onProviderError;
        _onHandlerError = onHandlerError;
        _extraHeadersProvider = extraHeadersProvider;
    }

    /// <summary>Raised after each successful connect.</summary>
    public event EventHandler? Connected;

    /// <summary>Raised when an open connection drops; the argument names the cause.</summary>
    public event EventHandler<string>? Disconnected;

    /// <summary>
    /// Raised for each connect that did not open: a <see cref="NoCredentialsException"/> from the header
    /// provider, or the transport's failure.
    /// </summary>
    public event EventHandler<Exception>? ConnectFailed;

    /// <summary>
    /// Runs the session until <paramref name="cancellationToken"/> is cancelled (returns null) or a connect
    /// failure ends it (returns its kind). A handler exception goes to onHandlerError and the session goes on.
    /// </summary>
    public async Task<WsConnectFailureKind?> RunAsync(
        Func<string, CancellationToken, Task> onMessage,
        CancellationToken cancellationToken)
    {
        var backoff = InitialBackoff;
        try
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var (transport, terminal) = await TryConnectAsync(cancellationToken).ConfigureAwait(false);
                if (terminal is not null)
                {
                    return terminal;
                }

                if (transport is not null)
                {
                    backoff = InitialBackoff;
                    await ReceiveUntilDroppedAsync(transport, onMessage, cancellationToken).ConfigureAwait(false);
                }

                await _clock.Delay(backoff, cancellationToken).ConfigureAwait(false);
                backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, MaxBackoff.Ticks));
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>Sends one text message on the open connection.</summary>
    public Task SendAsync(string message, CancellationToken cancellationToken)
    {
        var transport = _current ?? throw new InvalidOperationException("WebSocket is not connected");
        return transport.SendAsync(message, cancellationToken);
    }

    /// <summary>
    /// Returns the open transport, or a terminal failure kind, or neither when the attempt is to be retried.
    /// </summary>
    private async Task<(IWebSocketTransport? Transport, WsConnectFailureKind? Terminal)> TryConnectAsync(CancellationToken cancellationToken)
    {
        Uri uri;
        IReadOnlyDictionary<string, string> headers;
        try
        {
            uri = _urlProvider();
            headers = _extraHeadersProvider?.Invoke() ?? new Dictionary<string, string>();
        }
        catch (NoCredentialsException ex)
        {
            ConnectFailed?.Invoke(this, ex);
            return (null, null);
        }
        catch (Exception ex)
        {
            _onProviderError?.Invoke(ex);
            return (null, null);
        }

        var transport = _transportFactory();
        try
        {
            await transport.ConnectAsync(uri, headers, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            transport.Dispose();
            ConnectFailed?.Invoke(this, ex);
            var kind = Classify(ex);
            return (null, kind == WsConnectFailureKind.Retryable ? null : kind);
        }
        catch
        {
            transport.Dispose();
            throw;
        }

        return (transport, null);
    }

    private async Task ReceiveUntilDroppedAsync(
        IWebSocketTransport transport,
        Func<string, CancellationToken, Task> onMessage,
        CancellationToken cancellationToken)
    {
        _current = transport;
        try
        {
            Connected?.Invoke(this, EventArgs.Empty);
            while (true)
            {
                string message;
                try
                {
                    message = await transport.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    Disconnected?.Invoke(this, ex.GetType().Name);
                    return;
                }

                try
                {
                    await onMessage(message, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    _onHandlerError?.Invoke(ex);
                }
            }
        }
        finally
        {
            _current = null;
            transport.Dispose();
        }
    }

    /// <summary>401/403 and 402 on the upgrade end the session; everything else is retried.</summary>
    private static WsConnectFailureKind Classify(Exception ex) => ex is HttpRequestException { StatusCode: { } status }
        ? status switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => WsConnectFailureKind.AuthRejected,
            HttpStatusCode.PaymentRequired => WsConnectFailureKind.SubscriptionRequired,
            _ => WsConnectFailureKind.Retryable,
        }
        : WsConnectFailureKind.Retryable;
}
