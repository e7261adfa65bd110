/*
 * Follows last-error telemetry from logging to the wire. LastErrorTrackingLogger forwards every
 * entry to the inner logger and records warnings and errors in LastErrorTracker. The aggregator
 * hands that tracker's snapshot to ApiClient, which sends it with the version as request headers.
 * A second test checks the host-fact and install-channel header values.
 */
using System.Net;
using TorraZo.App.Host;
using TorraZo.Core.Api;
using TorraZo.Core.Logging;
using TorraZo.Core.Network;
using TorraZo.Tests.Fakes;

namespace TorraZo.Tests.Host;

public sealed class ConnectTelemetryTests
{
    [Fact]
    public async Task The_last_warning_or_error_logged_reaches_the_billing_status_request()
    {
        var clock = new TestClock();
        var tracker = new LastErrorTracker("1.4.0", clock);
        var aggregator = new AgentTelemetryAggregator(tracker);
        var inner = new RecordingLogger();
        var logger = new LastErrorTrackingLogger(inner, tracker);
        var handler = new FakeHttpHandler((_, _) =>
            FakeHttpHandler.Json(HttpStatusCode.OK, """{"subscription_status":"active","plan":"full","current_period_end":null}"""));
        var api = new ApiClient(new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1:1/") });

        // With nothing logged yet, LastError is the empty string, not null.
        Assert.Equal(string.Empty, aggregator.GetSnapshot().LastError);
        logger.Log(LogLevel.Error, "ws_receive_handler_error", new { error = "IOException" });
        // The clock moves on and an Info line is logged after the error. The header must still
        // carry the error with its own time stamp, because Info entries are not tracked.
        clock.UtcNow += TimeSpan.FromMinutes(1);
        logger.Log(LogLevel.Info, "agent_started");
        await api.GetBillingStatus("session", aggregator.GetSnapshot());

        var request = handler.Requests.Single().Request;
        // The header is the entry's UTC time, its level and its message, separated by spaces; the
        // event payload is left out.
        Assert.Equal("2026-01-01T00:00:00Z Error ws_receive_handler_error", request.Headers.GetValues("X-Agent-Last-Error").Single());
        Assert.Equal("1.4.0", request.Headers.GetValues("X-Agent-Version").Single());
        Assert.Equal(["ws_receive_handler_error", "agent_started"], inner.Entries.Select(e => e.Message));

        // A 500-character warning replaces the earlier error and is cut to MaxLength.
        logger.Log(LogLevel.Warn, new string('x', 500));
        Assert.Equal(LastErrorTracker.MaxLength, tracker.GetSnapshot().LastError.Length);
    }

    [Fact]
    public void Host_facts_and_install_channel_header_values()
    {
        var headers = new Dictionary<string, string>();
        HostFactsHeader.Apply(headers, AdapterKind.WiFi, false);
        Assert.Equal("wifi", headers["X-Host-Adapter-Kind"]);
        Assert.Equal("false", headers["X-Host-Wake-Capable"]);

        var unknown = new Dictionary<string, string>();
        // A null adapter kind and a null wake capability add no headers at all, rather than empty
        // values.
        HostFactsHeader.Apply(unknown, null, null);
        Assert.Empty(unknown);

        Assert.Equal("msix", InstallChannelHeader.Resolve(isPackaged: true));
        Assert.Equal("msi", InstallChannelHeader.Resolve(isPackaged: false));
    }
}
