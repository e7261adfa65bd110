/*
 * Drives CiHeadlessActivator end to end against a fake HTTP handler, an in-memory credential store
 * and a real ConfigStore in a temporary directory. The handler answers the activation path with a
 * session token and every other path with a registered-device body, so a single Run call exercises
 * activation and then registration. The three tests cover the success path, a config save that
 * cannot write and must leave no tokens behind, and a rejected activation code that must stop
 * after the first request with nothing stored and no config file written.
 */
using System.Net;
using TorraZo.Core.Api;
using TorraZo.Core.CiHeadless;
using TorraZo.Core.Configuration;
using TorraZo.Tests.Fakes;

namespace TorraZo.Tests.Core;

public sealed class CiHeadlessActivatorTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary directory, and Dispose deletes it recursively, so
    /// config files never carry over between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("torrazo-ci-").FullName;
    private readonly InMemoryCredentialStore _creds = new();

    /// <summary>
    /// Routing uses the path alone. Any request that is not to the activation path, including the
    /// registration call, gets the 201 device body with its device token.
    /// </summary>
    private readonly FakeHttpHandler _http = new((req, _) => req.RequestUri!.AbsolutePath switch
    {
        "/auth/activate" => FakeHttpHandler.Json(HttpStatusCode.OK, """{"session_token":"s1","user_id":"u1"}"""),
        _ => FakeHttpHandler.Json(HttpStatusCode.Created, """{"device":{"device_id":"d1","alexa_endpoint_id":"a","name":"PC","mac_address":"AA:BB:CC:DD:EE:FF","broadcast_ip":"255.255.255.255","device_token":"t1","created_at":"2026-01-01T00:00:00Z"}}""")
    });

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The backend URL passed last is the value the test expects stored in the config. It is kept
    /// distinct from the HttpClient's base address.
    /// </summary>
    private Task Run(string configPath) =>
        new CiHeadlessActivator(new ApiClient(new HttpClient(_http) { BaseAddress = new Uri("http://127.0.0.1/") }), _creds, new ConfigStore(configPath, new TestClock()))
            .RunAsync("a@b.c", "CODE", "PC", "AA:BB:CC:DD:EE:FF", "http://127.0.0.1:1");

    [Fact]
    public async Task Activates_registers_and_stores_tokens_and_config()
    {
        var path = Path.Combine(_dir, "agent-config.json");
        await Run(path);

        // Requests[0] is the activation call, and its JSON body must carry exactly the email and
        // code passed to RunAsync.
        Assert.Equal("""{"email":"a@b.c","code":"CODE"}""", _http.Requests[0].Body);
        var register = _http.Requests[1];
        Assert.Equal("/device/register", register.Request.RequestUri!.AbsolutePath);
        // Registration must be authorised with the session token that activation returned, which
        // forces activation to run before registration.
        Assert.Equal("Bearer s1", register.Request.Headers.Authorization!.ToString());
        Assert.Contains("\"broadcast_ip\":\"255.255.255.255\"", register.Body);
        Assert.Equal("s1", _creds.Get("session_token"));
        Assert.Equal("t1", _creds.Get("device_token"));
        var config = new ConfigStore(path, new TestClock()).Load();
        Assert.Equal(("http://127.0.0.1:1", "d1", "PC", "AA:BB:CC:DD:EE:FF", true),
            (config.BackendUrl, config.DeviceId, config.DeviceName, config.SelectedAdapterMac, config.SetupComplete));
    }

    [Fact]
    public async Task A_failed_config_save_removes_the_tokens()
    {
        // The config path's parent directory does not exist, so saving throws an IOException
        // subtype, which is why ThrowsAny is used. Afterwards both tokens must be gone.
        await Assert.ThrowsAnyAsync<IOException>(() => Run(Path.Combine(_dir, "missing-dir", "agent-config.json")));
        Assert.Empty(_creds.Values);
    }

    [Fact]
    public async Task A_rejected_activation_code_stores_nothing()
    {
        // Replacing Respond makes every request return a bodyless 401.
        _http.Respond = (_, _) => new HttpResponseMessage(HttpStatusCode.Unauthorized);
        var path = Path.Combine(_dir, "agent-config.json");

        await Assert.ThrowsAsync<InvalidActivationCodeException>(() => Run(path));
        // A single recorded request shows registration was never attempted after the rejection.
        Assert.Single(_http.Requests);
        Assert.Empty(_creds.Values);
        Assert.False(File.Exists(path));
    }
}
