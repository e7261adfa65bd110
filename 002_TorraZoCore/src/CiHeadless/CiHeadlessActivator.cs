/*
 * Activates an account, registers this device with the returned session token, stores the session
 * and device tokens, then saves an agent config with the backend URL and returned device id.
 * Registration must follow activation because it needs that session token. If saving the config
 * throws, both stored tokens are removed, any failure during removal is swallowed, and the
 * original save exception still propagates to the caller.
 */
using TorraZo.Core.Api;
using TorraZo.Core.Configuration;
using TorraZo.Core.Credentials;

namespace TorraZo.Core.CiHeadless;

public sealed class CiHeadlessActivator
{
    private readonly ApiClient _apiClient;
    private readonly ICredentialStore _credentialStore;
    private readonly ConfigStore _configStore;

    public CiHeadlessActivator(ApiClient apiClient, ICredentialStore credentialStore, ConfigStore configStore)
    {
        _apiClient = apiClient;
        _credentialStore = credentialStore;
        _configStore = configStore;
    }

    public async Task RunAsync(string email, string activationCode, string computerName, string macAddress, string backendUrl, CancellationToken cancellationToken = default)
    {
        var activateResponse = await _apiClient.Activate(email, activationCode, cancellationToken);
        var registerResponse = await _apiClient.RegisterDevice(
            activateResponse.SessionToken,
            computerName,
            macAddress,
            broadcastIp: null,
            cancellationToken);

        // If either Set throws, the exception leaves the method here, nothing stored so far is
        // rolled back, and no config is saved.
        _credentialStore.Set("session_token", activateResponse.SessionToken);
        _credentialStore.Set("device_token", registerResponse.DeviceToken);

        var config = new AgentConfig(
            backendUrl,
            registerResponse.DeviceId,
            computerName,
            macAddress,
            true,
            null,
            true,
            null,
            null,
            null,
            false,
            null,
            false,
            null);

        // The flag is set only after Save returns, so the finally block can tell a failed save
        // from success without catching the exception.
        var savedConfig = false;
        try
        {
            _configStore.Save(config);
            savedConfig = true;
        }
        finally
        {
            if (!savedConfig)
            {
                try
                {
                    _credentialStore.Remove("session_token");
                    _credentialStore.Remove("device_token");
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
