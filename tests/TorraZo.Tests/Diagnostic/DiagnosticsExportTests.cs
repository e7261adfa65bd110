/*
 * Tests DiagnosticsExporter built over a real DiagnosticsCollector and DiagnosticsUploader. Its
 * inputs are a fake HTTP handler, in-memory credentials, and a temporary root holding a sample
 * agent log that contains both token values. With a session token stored, the zip bundle must be
 * uploaded and nothing saved. With no session, or when the upload returns a server error, the
 * bundle must be saved to the desktop folder and the output folder left empty. The saved zip is
 * then checked for its entry names and for secrets replaced by a redaction marker, while reported
 * progress phases are captured in a list.
 */
using System.IO.Compression;
using System.Net;
using TorraZo.App.Diagnostic;
using TorraZo.Core.Api;
using TorraZo.Core.Diagnostics;
using TorraZo.Core.Network;
using TorraZo.Tests.Fakes;

namespace TorraZo.Tests.Diagnostic;

public sealed class DiagnosticsExportTests : IDisposable
{
    private const string DeviceToken = "dev-SECRET-42";
    private const string SessionToken = "sess-SECRET-7";

    /// <summary>
    /// The root is a unique folder under the system temp path. Dispose deletes it together with the
    /// desktop folder, output folder and log beneath it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "torrazo-diag-" + Guid.NewGuid().ToString("N"));
    private readonly string _desktop;
    private readonly string _output;
    private readonly InMemoryCredentialStore _credentials = new();
    private readonly List<DiagnosticsPhase> _phases = new();
    private readonly FakeHttpHandler _http = new((_, _) => FakeHttpHandler.Json(HttpStatusCode.OK, """{"upload_id":"u-1","received_bytes":10}"""));

    public DiagnosticsExportTests()
    {
        _desktop = Directory.CreateDirectory(Path.Combine(_root, "Desktop")).FullName;
        _output = Path.Combine(_root, "tmp");
        // The second log line embeds both token values so the tests can check which ones get
        // redacted.
        File.WriteAllText(Path.Combine(_root, "agent.log"),
            "2026-01-01T00:00:00.000Z [INFO] agent_started {\"version\":\"1.2.3\"}\n" +
            $"2026-01-01T00:00:01.000Z [INFO] token_seen {{\"device\":\"{DeviceToken}\",\"session\":\"{SessionToken}\"}}\n");
        // Only the device token is stored up front; tests add the session token when they need
        // one.
        _credentials.Set("device_token", DeviceToken);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task Export_with_a_session_uploads_the_zip_and_reports_uploaded()
    {
        _credentials.Set("session_token", SessionToken);

        var result = await Exporter().ExportAsync(new Phases(_phases));

        Assert.Equal(DiagnosticsExportStatus.Uploaded, result.Status);
        Assert.Null(result.SavedPath);
        var (request, body) = Assert.Single(_http.Requests);
        Assert.Equal("/diagnostics/bundle", request.RequestUri!.AbsolutePath);
        // The bearer parameter must be the raw session token.
        Assert.Equal(SessionToken, request.Headers.Authorization!.Parameter);
        Assert.Equal("1.2.3", request.Headers.GetValues("X-Agent-Version").Single());
        // Zip archives begin with the PK signature, so the uploaded body is the bundle itself.
        Assert.StartsWith("PK", body);
        Assert.Equal([DiagnosticsPhase.Collecting, DiagnosticsPhase.Uploading], _phases);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Export_with_no_session_or_a_failed_upload_saves_a_redacted_zip_to_the_folder(bool uploadFails)
    {
        if (uploadFails)
        {
            _credentials.Set("session_token", SessionToken);
            _http.Respond = (_, _) => new HttpResponseMessage(HttpStatusCode.InternalServerError);
        }

        var result = await Exporter().ExportAsync(new Phases(_phases));

        Assert.Equal(DiagnosticsExportStatus.SavedLocally, result.Status);
        Assert.Equal(_desktop, Path.GetDirectoryName(result.SavedPath));
        // The output folder must be left with no files once the bundle has been saved to the
        // desktop.
        Assert.Empty(Directory.GetFiles(_output));
        Assert.Equal(uploadFails ? 1 : 0, _http.Requests.Count);
        Assert.Equal(uploadFails ? [DiagnosticsPhase.Collecting, DiagnosticsPhase.Uploading] : [DiagnosticsPhase.Collecting], _phases);

        using var zip = ZipFile.OpenRead(result.SavedPath!);
        Assert.Equal(
            ["agent.log", "backend-outcomes.json", "diagnostic-checks.json", "event-summary.json", "manifest.json", "network-adapters.json", "state.json"],
            zip.Entries.Select(e => e.Name).Order());
        // Every entry is read as text, so each file in the bundle, not only the log, is searched
        // for secrets.
        var texts = zip.Entries.ToDictionary(e => e.Name, e => new StreamReader(e.Open()).ReadToEnd());
        // The secrets the provider returns (the stored tokens) are scrubbed from the copied log.
        string[] secrets = uploadFails ? [DeviceToken, SessionToken] : [DeviceToken];
        // With no session stored, the provider returns only the device token, so the session value
        // written in the log is not required to be absent.
        Assert.DoesNotContain(texts.Values, t => secrets.Any(t.Contains));
        Assert.Contains("[REDACTED]", texts["agent.log"]);
    }

    private DiagnosticsExporter Exporter()
    {
        var api = new ApiClient(new HttpClient(_http) { BaseAddress = new Uri("http://127.0.0.1/") });
        // The secrets provider reads the credential store each time it is invoked, so a session
        // token set after construction is still included. The state provider returns a fixed
        // snapshot.
        var collector = new DiagnosticsCollector(
            new FakeAdapters(new NetworkAdapter("Intel Ethernet", "AA-BB-CC-DD-EE-01", IsUp: true, IsWakeCapable: true, AdapterKind.Ethernet, NetworkName: "Ethernet")),
            new FakeDiagnostics(),
            new BackendOutcomeRingBuffer(),
            new DiagnosticsCollectorOptions(Path.Combine(_root, "agent.log"), _output, "1.2.3", "Windows 11"),
            new TestClock(),
            secretsProvider: () => new[] { _credentials.Get("session_token"), _credentials.Get("device_token") }.OfType<string>().ToList(),
            stateProvider: () => new DiagnosticsStateSnapshot("dev-1", "AA-BB-CC-DD-EE-01", 3, true, "Connected", "https://api.example"));
        // The last argument is the folder a locally saved bundle goes to.
        return new DiagnosticsExporter(collector, new DiagnosticsUploader(api), _credentials, new RecordingLogger(), _desktop);
    }

    /// <summary>
    /// Adds each reported phase to the shared list synchronously. Unlike Progress&lt;T&gt;, it does
    /// not post callbacks through a synchronization context, so the list is complete as soon as
    /// ExportAsync returns.
    /// </summary>
    private sealed class Phases(List<DiagnosticsPhase> phases) : IProgress<DiagnosticsPhase>
    {
        public void Report(DiagnosticsPhase value) => phases.Add(value);
    }
}
