/*
 * Setup API client for UI tests that forwards each call, with its arguments in the same order, to
 * a delegate supplied at construction, so each scenario decides what activation and device
 * registration return, how long they take and whether they fail.
 */
using TorraZo.App.Setup;
using TorraZo.Core.Api;

namespace TorraZo.App.UiTesting;

internal sealed class UiTestSetupApiClient : ISetupApiClient
{
    /// <summary>
    /// The arguments are the email, the activation code and the cancellation token.
    /// </summary>
    private readonly Func<string, string, CancellationToken, Task<ActivateResponse>> _onActivateAsync;
    private readonly Func<string, string, string, CancellationToken, Task<RegisterDeviceResponse>> _onRegisterDeviceAsync;

    public UiTestSetupApiClient(
        Func<string, string, CancellationToken, Task<ActivateResponse>> onActivateAsync,
        Func<string, string, string, CancellationToken, Task<RegisterDeviceResponse>> onRegisterDeviceAsync)
    {
        _onActivateAsync = onActivateAsync;
        _onRegisterDeviceAsync = onRegisterDeviceAsync;
    }

    public Task<ActivateResponse> Activate(string email, string activationCode, CancellationToken cancellationToken = default)
        => _onActivateAsync(email, activationCode, cancellationToken);

    public Task<RegisterDeviceResponse> RegisterDevice(string sessionToken, string deviceName, string macAddress, CancellationToken cancellationToken = default)
        => _onRegisterDeviceAsync(sessionToken, deviceName, macAddress, cancellationToken);
}
