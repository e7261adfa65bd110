using System.Collections.Concurrent;
using System.Net;
using TorraZo.Core.Credentials;
using TorraZo.Core.Logging;
using TorraZo.Core.Network;
using TorraZo.Core.Time;

namespace TorraZo.Tests.Fakes;

/// <summary>Answers each HTTP request through <see cref="Respond"/> and keeps the requests (with their bodies).</summary>
public sealed class FakeHttpHandler(Func<HttpRequestMessage, string?, HttpResponseMessage> respond) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string? Body)> Requests { get; } = new();

    public Func<HttpRequestMessage, string?, HttpResponseMessage> Respond { get; set; } = respond;

    public static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        lock (Requests)
        {
            Requests.Add((request, body));
        }

        return Respond(request, body);
    }
}

public sealed class InMemoryCredentialStore : ICredentialStore
{
    public ConcurrentDictionary<string, string> Values { get; } = new();

    public string? Get(string key) => Values.TryGetValue(key, out var value) ? value : null;

    public void Set(string key, string value) => Values[key] = value;

    public void Remove(string key) => Values.TryRemove(key, out _);
}

/// <summary>Time stands still unless a test moves it; Delay advances it at once.</summary>
public sealed class TestClock(DateTimeOffset? start = null) : IClock
{
    public DateTimeOffset UtcNow { get; set; } = start ?? new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public List<TimeSpan> Delays { get; } = new();

    public Task Delay(TimeSpan duration, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (Delays)
        {
            Delays.Add(duration);
            UtcNow += duration;
        }

        return Task.Yield().AsTask();
    }
}

file static class YieldExtensions
{
    public static async Task AsTask(this System.Runtime.CompilerServices.YieldAwaitable awaitable) => await awaitable;
}

public sealed class RecordingLogger : ILogger
{
    public ConcurrentQueue<(LogLevel Level, string Message, object? Payload)> Entries { get; } = new();

    public void Log(LogLevel level, string message, object? payload = null) => Entries.Enqueue((level, message, payload));

    public bool Has(string message) => Entries.Any(e => e.Message == message);
}

/// <summary>Records every packet instead of sending it, so no test reaches a broadcast address.</summary>
public sealed class RecordingUdpSink : IUdpBroadcastSink
{
    public ConcurrentQueue<(byte[] Payload, IPEndPoint Endpoint)> Sent { get; } = new();

    public Task SendAsync(byte[] payload, IPEndPoint endpoint, CancellationToken cancellationToken)
    {
        Sent.Enqueue((payload, endpoint));
        return Task.CompletedTask;
    }
}
