/*
 * Adapts the core ApiClient to the setup flow's ISetupApiClient, passing arguments straight
 * through except for the broadcast address.
 */
using TorraZo.Core.Api;

namespace TorraZo.App.Setup;

internal sealed class SetupApiClient : ISetupApiClient
{
    private ApiClient _apiClient;

    public SetupApiClient(ApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    /// <summary>
    /// Email, code and cancellation token are forwarded as given; no validation happens at this
    /// layer.
    /// </summary>
    public Task<ActivateResponse> Activate(string email, string activationCode, CancellationToken cancellationToken = default)
    {
        return _apiClient.Activate(email, activationCode, cancellationToken);
    }

    public Task<RegisterDeviceResponse> RegisterDevice(string sessionToken, string deviceName, string macAddress, CancellationToken cancellationToken = default)
    {
        // No broadcast IP is chosen here, so ApiClient sends its default.
        return _apiClient.RegisterDevice(sessionToken, deviceName, macAddress, broadcastIp: null, cancellationToken);
    }
}
