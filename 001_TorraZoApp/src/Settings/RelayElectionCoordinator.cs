/*
 * Turns relay election on or off for the configured device through the API, records the
 * server-confirmed state in config, then restarts the agent runtime so it reconnects in the new
 * role. Steps run in a fixed order: config and session token are read, the API call is checked
 * against the requested state, config is updated, and only then does the stop/start loop run. A
 * failed restart is not thrown; it is logged and reported through the outcome's ReconnectHealthy
 * flag. The unavailable variant fails every call with an InvalidOperationException.
 */
using System.Threading.Tasks;
using TorraZo.App.Host;
using TorraZo.Core.Api;
using TorraZo.Core.Configuration;
using TorraZo.Core.Credentials;
using TorraZo.Core.Logging;

namespace TorraZo.App.Settings;

/// <summary>
/// When ReconnectHealthy is false, the election has still been applied on the server and saved to
/// config; only the runtime restart failed.
/// </summary>
internal sealed record RelayElectionOutcome(RelayElectionResponse Election, bool ReconnectHealthy);

internal sealed class RelayElectionCoordinator : IRelayElectionCoordinator
{
    private readonly ApiClient _apiClient;
    private readonly ICredentialStore _credentials;
    private readonly ConfigStore _configStore;
    private readonly IAgentRuntimeClient _runtime;
    private readonly ILogger _logger;

    public RelayElectionCoordinator(ApiClient apiClient, ICredentialStore credentials, ConfigStore configStore, IAgentRuntimeClient runtime, ILogger logger)
    {
        _apiClient = apiClient;
        _credentials = credentials;
        _configStore = configStore;
        _runtime = runtime;
        _logger = logger;
    }

    public async Task<RelayElectionOutcome> SetEnabledAsync(bool enabled)
    {
        var config = _configStore.Load();
        var sessionToken = _credentials.Get("session_token") ?? string.Empty;
        // A missing device id or a blank session token stops the call before any API request or
        // config change.
        if (string.IsNullOrWhiteSpace(config.DeviceId) || string.IsNullOrWhiteSpace(sessionToken))
        {
            throw new InvalidOperationException("Relay election requires a configured device session");
        }

        var response = await _apiClient.SetRelayElection(sessionToken, config.DeviceId, enabled);
        // A mismatched response throws before config is touched, so the stored RelayEnabled never
        // disagrees with what was requested.
        if (response.Elected != enabled)
        {
            throw new ApiException("Relay-election response did not match the requested state");
        }

        _configStore.Update(current => current with { RelayEnabled = response.Elected });
        var reconnectHealthy = false;
        // Each attempt stops then starts the runtime; a failed stop skips the start and goes to
        // the next attempt. Example: stop throws on attempt 1, then stop and start succeed on
        // attempt 2, giving true.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                await _runtime.StopAsync();
            }
            catch (Exception ex)
            {
                LogAttemptFailure(response, "stop", attempt, ex);
                continue;
            }

            try
            {
                await _runtime.StartAsync(CancellationToken.None);
                reconnectHealthy = true;
            }
            catch (Exception ex)
            {
                LogAttemptFailure(response, "start", attempt, ex);
                continue;
            }

            // Reached only after StartAsync succeeds, so no further attempt runs.
            break;
        }

        if (!reconnectHealthy)
        {
            _logger.Log(LogLevel.Error, "relay_election_reconnect_exhausted", new { elected = response.Elected, attempts = 2 });
        }

        return new RelayElectionOutcome(response, reconnectHealthy);
    }

    private void LogAttemptFailure(RelayElectionResponse response, string phase, int attempt, Exception ex)
    {
        // Only the exception's type name is logged, not its message.
        _logger.Log(LogLevel.Warn, "relay_election_reconnect_attempt_failed", new { elected = response.Elected, phase, attempt, error = ex.GetType().Name });
    }
}

internal sealed class UnavailableRelayElectionCoordinator : IRelayElectionCoordinator
{
    /// <summary>
    /// Returns a faulted task instead of throwing, so the InvalidOperationException surfaces when
    /// the caller awaits.
    /// </summary>
    public Task<RelayElectionOutcome> SetEnabledAsync(bool enabled) => Task.FromException<RelayElectionOutcome>(new InvalidOperationException("Relay election coordinator is not configured"));
}
