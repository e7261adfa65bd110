/*
 * Clears and restores the agent's stored identity: the "session_token" and "device_token"
 * credential slots, setup progress and selected config fields. ResetForFreshSetup logs the
 * previous device and the caller's stack trace, removes the tokens and progress, and saves a
 * config with the device, adapter, account and relay fields cleared. Snapshot captures the tokens
 * and the whole config so that Restore can put them back. AgentHost takes that snapshot before
 * calling the reset when a fresh setup begins.
 */
using TorraZo.App.Setup;
using TorraZo.Core.Configuration;
using TorraZo.Core.Credentials;
using TorraZo.Core.Logging;

namespace TorraZo.App.Host;

internal sealed class AgentStateResetter : IAgentStateResetter
{
    private ICredentialStore _credentialStore;
    private ConfigStore _configStore;
    private ISetupProgressStore _progressStore;
    private ILogger _logger;

    public AgentStateResetter(
        ICredentialStore credentialStore,
        ConfigStore configStore,
        ISetupProgressStore progressStore,
        ILogger logger)
    {
        _credentialStore = credentialStore;
        _configStore = configStore;
        _progressStore = progressStore;
        _logger = logger;
    }

    public void ResetForFreshSetup()
    {
        // Loaded first, so both the log entry and the saved config start from the values held
        // before the reset.
        var previousConfig = _configStore.Load();
        _logger.Log(LogLevel.Warn, "agent_state_reset_for_fresh_setup", new
        {
            had_device_id = previousConfig.DeviceId,
            was_setup_complete = previousConfig.SetupComplete,
            caller_stack = Environment.StackTrace
        });

        // Slots whose read status is Undecryptable are left in place. All others are removed.
        RemovePreservingUndecryptable("session_token");
        RemovePreservingUndecryptable("device_token");
        _progressStore.Delete();
        // The with expression keeps every other field, such as language and auto-update,
        // unchanged.
        _configStore.Save(previousConfig with
        {
            DeviceId = null,
            DeviceName = null,
            SelectedAdapterMac = null,
            SetupComplete = false,
            RelayEnabled = false,
            AccountEmail = null,
            AccountName = null
        });
    }

    // An undecryptable slot is preserved rather than removed.
    private void RemovePreservingUndecryptable(string key)
    {
        if (_credentialStore.Read(key).Status == CredentialReadStatus.Undecryptable)
        {
            _logger.Log(LogLevel.Warn, "credential_reset_preserved_undecryptable", new { key });
            return;
        }

        _credentialStore.Remove(key);
    }

    public AgentStateSnapshot Snapshot() =>
        new(_credentialStore.Get("session_token"), _credentialStore.Get("device_token"), _configStore.Load());

    /// <summary>
    /// A token is written back only when the snapshot holds a non-null one. A slot that was empty
    /// at snapshot time is neither rewritten nor cleared.
    /// </summary>
    public void Restore(AgentStateSnapshot snapshot)
    {
        if (snapshot.SessionToken is not null)
        {
            _credentialStore.Set("session_token", snapshot.SessionToken);
        }

        if (snapshot.DeviceToken is not null)
        {
            _credentialStore.Set("device_token", snapshot.DeviceToken);
        }

        // The whole snapshot config replaces the reset one, including SetupComplete and the device
        // fields.
        _configStore.Save(snapshot.Config);
        _logger.Log(LogLevel.Info, "agent_state_restored_after_abandoned_setup", new
        {
            device_id = snapshot.Config.DeviceId,
            setup_complete = snapshot.Config.SetupComplete
        });
    }
}
