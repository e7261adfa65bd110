/*
 * Runs a device-code activation. It asks the backend for a grant, shows the user code and
 * verification URI, then polls on the injected clock until the backend returns credentials. A
 * pending response repeats the same wait, and a slow-down response lengthens it, always kept
 * between 2 and 60 seconds. Credentials are then written to the credential store, and the loaded
 * config is saved with the device id, name, backend URL and setup flag. If any persistence step
 * throws, the tokens and MAC marker are removed, a saved config is restored, and rollback failures
 * are only logged.
 */
using TorraZo.Core.Api;
using TorraZo.Core.Configuration;
using TorraZo.Core.Credentials;
using TorraZo.Core.Logging;
using TorraZo.Core.Time;

namespace TorraZo.Core.Activation;

/// <summary>Abstraction over the headless setup display surface.</summary>
public interface IActivationDisplay
{
    /// <summary>Render the activation prompt with the code and URL the caller should act on.</summary>
    void ShowActivationPrompt(string userCode, string verificationUri);

    /// <summary>Render an activated summary once credentials are persisted.</summary>
    void ShowActivated(string deviceId);
}

/// <summary>Core HTTP-polling device activation for the Linux installer path.</summary>
public sealed class HeadlessActivationClient
{
    /// <summary>
    /// ClampInterval applies these bounds to the server-suggested interval and to every slow-down
    /// widening.
    /// </summary>
    private static readonly TimeSpan MinPollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MaxPollInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// This is added once per slow-down response: 58s becomes 63s, which is clamped to 60s, so at
    /// the cap further slow-downs change nothing.
    /// </summary>
    private static readonly TimeSpan SlowDownIncrement = TimeSpan.FromSeconds(5);

    private readonly ApiClient _apiClient;
    private readonly ICredentialStore _credentials;
    private readonly ConfigStore _configStore;
    private readonly IClock _clock;
    private readonly IActivationDisplay _display;
    private readonly ILogger _logger;
    private readonly string _backendUrl;

    public HeadlessActivationClient(
        ApiClient apiClient,
        ICredentialStore credentials,
        ConfigStore configStore,
        IClock clock,
        IActivationDisplay display,
        ILogger logger,
        string backendUrl)
    {
        _apiClient = apiClient;
        _credentials = credentials;
        _configStore = configStore;
        _clock = clock;
        _display = display;
        _logger = logger;
        _backendUrl = backendUrl;
    }

    /// <summary>End-to-end device activation: start, render code/URL, poll, handle terminal failures, persist.</summary>
    public async Task<string> ActivateAsync(DeviceIdentity identity, CancellationToken cancellationToken = default)
    {
        _logger.Log(LogLevel.Info, "headless_activation_starting");

        // An exception here propagates before any prompt is displayed.
        var grant = await _apiClient.StartDeviceActivation(cancellationToken).ConfigureAwait(false);
        _display.ShowActivationPrompt(grant.UserCode, grant.VerificationUri);

        // grant.Interval is in seconds: 0 becomes 2s and 90 becomes 60s.
        var interval = ClampInterval(TimeSpan.FromSeconds(grant.Interval));
        DeviceActivationPollResponse? credentials = null;
        while (credentials is null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The delay comes before the first poll, so the backend is not polled right after the
            // prompt is shown.
            await _clock.Delay(interval, cancellationToken).ConfigureAwait(false);
            try
            {
                credentials = await _apiClient
                    .PollDeviceActivation(
                        grant.DeviceCode,
                        identity.DeviceName,
                        identity.MacAddress,
                        identity.BroadcastIp,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (AuthorizationPendingException)
            {
                // A pending response keeps the current interval. Any exception other than the two
                // caught here leaves the loop and aborts activation with nothing persisted.
                continue;
            }
            catch (SlowDownException)
            {
                // Backend mandates a longer interval; honor it by widening the gap and keep polling.
                interval = ClampInterval(interval + SlowDownIncrement);
                _logger.Log(LogLevel.Info, "headless_activation_slow_down", new { interval_seconds = (int)interval.TotalSeconds });
            }
        }

        // Persisting comes first, so ShowActivated and the returned id are reached only after
        // credentials and config are stored.
        await PersistAsync(identity, credentials, grant.DeviceCode, cancellationToken).ConfigureAwait(false);
        _logger.Log(LogLevel.Info, "headless_activation_completed", new { device_id = credentials.DeviceId });
        _display.ShowActivated(credentials.DeviceId);

        return credentials.DeviceId;
    }

    private Task PersistAsync(
        DeviceIdentity identity,
        DeviceActivationPollResponse credentials,
        string _unusedDeviceCode,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var succeeded = false;
        var configSaved = false;
        // The config as it was before saving, so a failure after Save can put it back.
        AgentConfig? snapshotBeforeSave = null;
        try
        {
            // If Load throws, nothing has been written yet, but the finally block still tries to
            // remove all three credential keys.
            snapshotBeforeSave = _configStore.Load();

            _credentials.Set("session_token", credentials.SessionToken);
            _credentials.Set("device_token", credentials.DeviceToken);

            var updatedConfig = snapshotBeforeSave with
            {
                DeviceId = credentials.DeviceId,
                DeviceName = identity.DeviceName,
                BackendUrl = _backendUrl,
                SetupComplete = true,
            };
            _configStore.Save(updatedConfig);
            // Set immediately after Save, so rollback restores the config only when it was
            // actually overwritten.
            configSaved = true;

            _credentials.Set(RelayCredentialKeys.ActivatedMac, identity.MacAddress);

            succeeded = true;
        }
        finally
        {
            // There is no catch clause, so the original exception still propagates after this
            // cleanup.
            if (!succeeded)
            {
                // Keys are removed in reverse of write order, each independently, so one failed
                // removal does not stop the others.
                RemoveCredentialBestEffort(RelayCredentialKeys.ActivatedMac);
                RemoveCredentialBestEffort("device_token");
                RemoveCredentialBestEffort("session_token");

                if (configSaved && snapshotBeforeSave is not null)
                {
                    try
                    {
                        _configStore.Save(snapshotBeforeSave);
                    }
                    catch (Exception exception)
                    {
                        // Only the exception type name is logged, and the original failure
                        // continues to propagate.
                        _logger.Log(LogLevel.Warn, "headless_activation_config_rollback_failed", new { error = exception.GetType().Name });
                    }
                }
            }
        }

        // Completes synchronously, so exceptions are thrown from the call itself rather than
        // stored in the returned task.
        return Task.CompletedTask;
    }

    private void RemoveCredentialBestEffort(string key)
    {
        try
        {
            _credentials.Remove(key);
        }
        catch (Exception exception)
        {
            // A failed removal is logged with its key and swallowed.
            _logger.Log(LogLevel.Warn, "headless_activation_credential_rollback_failed", new { key, error = exception.GetType().Name });
        }
    }

    private static TimeSpan ClampInterval(TimeSpan interval)
    {
        if (interval < MinPollInterval)
        {
            return MinPollInterval;
        }

        return interval > MaxPollInterval ? MaxPollInterval : interval;
    }
}
