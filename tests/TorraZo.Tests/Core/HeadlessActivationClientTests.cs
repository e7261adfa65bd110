/*
 * Tests HeadlessActivationClient's device-code flow. A start call returns a user code and a
 * polling interval, and each later poll is answered from a queue the test fills in advance. The
 * TestClock records each wait instead of sleeping, so the test can read back the polling delays.
 * The cases cover pending and slow_down answers before success, rollback of tokens and config when
 * a credential write fails part way, and each terminal poll answer ending with its own exception
 * and nothing stored. A small display fake records the prompt and success lines the user would
 * see.
 */
using System.Net;
using TorraZo.Core.Activation;
using TorraZo.Core.Api;
using TorraZo.Core.Configuration;
using TorraZo.Core.Credentials;
using TorraZo.Tests.Fakes;

namespace TorraZo.Tests.Core;

public sealed class HeadlessActivationClientTests : IDisposable
{
    /// <summary>
    /// The interval of 5 seconds is the base polling delay the success test expects the client to
    /// wait.
    /// </summary>
    private const string Start = """{"device_code":"dc","user_code":"UC-1","verification_uri":"http://v/","interval":5,"expires_in":600}""";
    private const string Success = """{"device_id":"d1","device_token":"t1","session_token":"s1"}""";

    private readonly string _path = Path.Combine(Directory.CreateTempSubdirectory("torrazo-ha-").FullName, "agent-config.json");
    private readonly TestClock _clock = new();
    private readonly Display _display = new();
    private readonly FakeHttpHandler _http;
    /// <summary>
    /// Poll answers are dequeued in order. A poll arriving with nothing queued makes Dequeue throw
    /// InvalidOperationException inside the handler.
    /// </summary>
    private readonly Queue<(HttpStatusCode, string)> _polls = new();

    public HeadlessActivationClientTests() => _http = new((req, _) =>
    {
        // Only the start path has a fixed answer; every other request is treated as a poll.
        if (req.RequestUri!.AbsolutePath == "/device-activation/start") return FakeHttpHandler.Json(HttpStatusCode.OK, Start);
        var (status, body) = _polls.Dequeue();
        return FakeHttpHandler.Json(status, body);
    });

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_path)!, recursive: true);

    private Task<string> Activate(ICredentialStore creds) =>
        new HeadlessActivationClient(new ApiClient(new HttpClient(_http) { BaseAddress = new Uri("http://127.0.0.1/") }), creds,
                new ConfigStore(_path, _clock), _clock, _display, new RecordingLogger(), "http://127.0.0.1:1")
            .ActivateAsync(new DeviceIdentity("PC", "AA:BB:CC:DD:EE:FF", "192.168.1.255"));

    [Fact]
    public async Task Pending_and_slow_down_polls_then_success_persists_tokens_config_and_mac()
    {
        _polls.Enqueue((HttpStatusCode.BadRequest, """{"error":"authorization_pending"}"""));
        _polls.Enqueue((HttpStatusCode.BadRequest, """{"error":"slow_down"}"""));
        _polls.Enqueue((HttpStatusCode.OK, Success));
        var creds = new InMemoryCredentialStore();

        Assert.Equal("d1", await Activate(creds));

        // The delays are 5, 5 and 10. The first wait uses the start interval, the second stays 5
        // after authorization_pending, and slow_down raises the third to 10 before the successful
        // poll.
        Assert.Equal(new[] { 5, 5, 10 }, _clock.Delays.Select(d => (int)d.TotalSeconds));
        // Requests[1] is the first poll. It carries the device code from start plus the name, MAC
        // and broadcast address passed to ActivateAsync.
        Assert.Equal("""{"device_code":"dc","name":"PC","mac_address":"AA:BB:CC:DD:EE:FF","broadcast_ip":"192.168.1.255"}""", _http.Requests[1].Body);
        Assert.Equal(new[] { "prompt UC-1 http://v/", "activated d1" }, _display.Lines);
        // Besides both tokens, the activated MAC must be stored under its own credential key.
        Assert.Equal(("s1", "t1", "AA:BB:CC:DD:EE:FF"), (creds.Get("session_token"), creds.Get("device_token"), creds.Get(RelayCredentialKeys.ActivatedMac)));
        var config = new ConfigStore(_path, _clock).Load();
        Assert.Equal(("d1", "PC", "http://127.0.0.1:1", true), (config.DeviceId, config.DeviceName, config.BackendUrl, config.SetupComplete));
    }

    [Fact]
    public async Task A_failure_part_way_rolls_back_tokens_and_config()
    {
        // A config saved beforehand lets the test check that rollback restores the earlier config
        // rather than deleting the file.
        var before = AgentConfig.Default with { DeviceId = "old", DeviceName = "Old" };
        new ConfigStore(_path, _clock).Save(before);
        _polls.Enqueue((HttpStatusCode.OK, Success));
        // Setting the activated-MAC key throws IOException from the store. The client must let
        // that escape and still leave no credentials behind.
        var creds = new InMemoryCredentialStore { FailingKey = RelayCredentialKeys.ActivatedMac };

        await Assert.ThrowsAsync<IOException>(() => Activate(creds));

        Assert.Empty(creds.Values);
        Assert.Equal(before, new ConfigStore(_path, _clock).Load());
        // The test expects no success line to be shown when persisting fails.
        Assert.Equal(new[] { "prompt UC-1 http://v/" }, _display.Lines);
    }

    /// <summary>
    /// Each row pairs a poll status and body with the expected exception. An expired_token error or
    /// a 410 means an expired code. A 403 with the free-tier code raises the free-tier limit
    /// exception, while a 403 without it raises the plain device-limit one. A 402 means a
    /// subscription is required.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.BadRequest, """{"error":"expired_token"}""", typeof(DeviceCodeExpiredException))]
    [InlineData(HttpStatusCode.Gone, "", typeof(DeviceCodeExpiredException))]
    [InlineData(HttpStatusCode.Forbidden, """{"code":"FREE_TIER_DEVICE_LIMIT"}""", typeof(FreeTierDeviceLimitReachedException))]
    [InlineData(HttpStatusCode.Forbidden, "", typeof(DeviceLimitReachedException))]
    [InlineData(HttpStatusCode.PaymentRequired, "", typeof(SubscriptionRequiredException))]
    public async Task A_terminal_poll_answer_ends_activation_and_stores_nothing(HttpStatusCode status, string body, Type expected)
    {
        _polls.Enqueue((status, body));
        var creds = new InMemoryCredentialStore();

        Assert.IsType(expected, await Record.ExceptionAsync(() => Activate(creds)));
        Assert.Empty(creds.Values);
        // No config file may be created when activation ends on a terminal answer.
        Assert.False(File.Exists(_path));
    }

    private sealed class Display : IActivationDisplay
    {
        public List<string> Lines { get; } = new();
        public void ShowActivationPrompt(string userCode, string verificationUri) => Lines.Add($"prompt {userCode} {verificationUri}");
        public void ShowActivated(string deviceId) => Lines.Add($"activated {deviceId}");
    }
}
