/*
 * Reports autostart as registered when the wrapped registration's state is Enabled or
 * EnabledByPolicy. By default it wraps the Run-key WindowsAutostartRegistration.
 */
namespace TorraZo.App.Host;

internal sealed class WindowsAutostartRegistrationVerifier : IAutostartRegistrationVerifier
{
    private readonly IAutostartRegistration _registration;

    public WindowsAutostartRegistrationVerifier()
        : this(new WindowsAutostartRegistration())
    {
    }

    internal WindowsAutostartRegistrationVerifier(IAutostartRegistration registration) =>
        _registration = registration;

    public async Task<bool> IsRegisteredAsync() =>
        StartupTaskAutostartRegistration.IsEnabled(await _registration.GetStateAsync());
}
