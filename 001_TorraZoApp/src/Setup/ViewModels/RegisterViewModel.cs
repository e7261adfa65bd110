/*
 * Runs the device-registration step of setup. It holds and validates the device name, then
 * registers the device with the setup API using the session token and adapter MAC chosen in
 * earlier steps. On success it stores the device token, writes device and account details into
 * config with relay turned off, saves a progress snapshot at the Register screen, and then invokes
 * the continue callback. Known API failures become localized error messages, and an unauthorized
 * response also runs the session-expired callback. IsSubmitting blocks resubmission and going back
 * while a request is in flight; changes to it raise CanSubmit and CanGoBack.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TorraZo.App.Localization;
using TorraZo.Core.Api;
using TorraZo.Core.Configuration;
using TorraZo.Core.Credentials;

namespace TorraZo.App.Setup.ViewModels;

internal sealed class RegisterViewModel : ObservableObject
{
    private readonly ISetupApiClient _apiClient;
    private readonly ICredentialStore _credentialStore;
    private readonly ConfigStore _configStore;
    private readonly SetupSessionState _sessionState;
    private readonly ISetupProgressStore _progressStore;
    private readonly IComputerNameProvider _computerNameProvider;
    /// <summary>
    /// Inserted into the device-limit and subscription error messages.
    /// </summary>
    private readonly string _dashboardUrl;
    private readonly Func<Task> _sessionExpiredAction;
    private readonly Func<Task> _continueAction;
    private readonly Action _goBackAction;
    private string _deviceName = string.Empty;
    private string? _errorMessage;
    private bool _isSubmitting;

    public RegisterViewModel(
        ISetupApiClient apiClient,
        ICredentialStore credentialStore,
        ConfigStore configStore,
        SetupSessionState sessionState,
        ISetupProgressStore progressStore,
        IComputerNameProvider computerNameProvider,
        string dashboardUrl,
        Func<Task> sessionExpiredAction,
        Func<Task> continueAction,
        Action goBackAction)
    {
        _apiClient = apiClient;
        _credentialStore = credentialStore;
        _configStore = configStore;
        _sessionState = sessionState;
        _progressStore = progressStore;
        _computerNameProvider = computerNameProvider;
        _dashboardUrl = dashboardUrl;
        _sessionExpiredAction = sessionExpiredAction;
        _continueAction = continueAction;
        _goBackAction = goBackAction;
    }

    public string DeviceName
    {
        get => _deviceName;
        set
        {
            // CanSubmit depends on DeviceName through validation, so it is re-raised only when the
            // name actually changed.
            if (SetProperty(ref _deviceName, value))
            {
                OnPropertyChanged(nameof(CanSubmit));
            }
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (SetProperty(ref _errorMessage, value))
            {
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    public bool CanSubmit => !IsSubmitting && GetValidationError() is null;

    /// <summary>
    /// Read straight from the shared session state; this class raises no change notification for
    /// it.
    /// </summary>
    public bool ShowAdapterConfirmationBanner => _sessionState.ShowAdapterConfirmationBanner;

    public string? SelectedAdapterName => _sessionState.SelectedAdapterName;

    public bool IsSubmitting
    {
        get => _isSubmitting;
        private set
        {
            if (SetProperty(ref _isSubmitting, value))
            {
                OnPropertyChanged(nameof(CanSubmit));
                OnPropertyChanged(nameof(CanGoBack));
            }
        }
    }

    public bool CanGoBack => !IsSubmitting;

    public void GoBack()
    {
        // Ignored during a submit so the screen cannot change under an in-flight registration.
        if (IsSubmitting)
        {
            return;
        }

        _goBackAction();
    }

    public void Initialize()
    {
        // Only a blank name is filled from the computer name, so a name the user already typed
        // survives re-initialization.
        if (string.IsNullOrWhiteSpace(DeviceName))
        {
            DeviceName = _computerNameProvider.GetComputerName();
        }
    }

    public async Task SubmitAsync(CancellationToken cancellationToken = default)
    {
        // Guards against a second submit while one is running.
        if (IsSubmitting)
        {
            return;
        }

        var validationError = GetValidationError();
        if (validationError is not null)
        {
            ErrorMessage = validationError;
            return;
        }

        // These values come from earlier setup steps; without them the API is not called.
        if (string.IsNullOrWhiteSpace(_sessionState.SessionToken) || string.IsNullOrWhiteSpace(_sessionState.SelectedAdapterMac))
        {
            ErrorMessage = Strings.Get("Register_IncompleteState_Error");
            return;
        }

        try
        {
            // Set inside the try so the finally always clears it, including when an uncaught
            // exception such as a cancellation propagates.
            IsSubmitting = true;
            ErrorMessage = null;

            // The trimmed name goes to both the API and config, e.g. "  Desk PC " becomes "Desk
            // PC".
            var trimmedDeviceName = DeviceName.Trim();
            var registration = await _apiClient.RegisterDevice(
                _sessionState.SessionToken,
                trimmedDeviceName,
                _sessionState.SelectedAdapterMac,
                cancellationToken);

            // The device token goes to the credential store; the device id is kept both in session
            // state and in config.
            _credentialStore.Set("device_token", registration.DeviceToken);
            _sessionState.DeviceId = registration.DeviceId;

            var currentConfig = _configStore.Load();
            // RelayEnabled is reset to false for every new registration, whatever the previous
            // config held.
            _configStore.Save(currentConfig with
            {
                DeviceId = registration.DeviceId,
                DeviceName = trimmedDeviceName,
                SelectedAdapterMac = _sessionState.SelectedAdapterMac,
                RelayEnabled = false,
                AccountEmail = _sessionState.Email,
                AccountName = _sessionState.AccountName
            });

            // Records Register as the completed screen with a UTC timestamp and the adapter
            // details.
            _progressStore.Save(new SetupProgressSnapshot(
                SetupScreenId.Register,
                _sessionState.Email,
                _sessionState.SelectedAdapterMac,
                DateTimeOffset.UtcNow)
            {
                AdapterName = _sessionState.SelectedAdapterName,
                AdapterAlias = _sessionState.SelectedAdapterAlias,
                ShowAdapterConfirmationBanner = _sessionState.ShowAdapterConfirmationBanner,
                AccountName = _sessionState.AccountName
            });

            // Runs inside the try, so an exception of a caught type thrown by the continue step
            // also becomes an error message here.
            await _continueAction();
        }
        catch (DeviceLimitReachedException)
        {
            // The dashboard URL is formatted into the localized message with the current culture.
            ErrorMessage = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Strings.Get("Register_DeviceLimit_Error"),
                _dashboardUrl);
        }
        catch (SubscriptionRequiredException)
        {
            ErrorMessage = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Strings.Get("Register_SubscriptionAttention_Error"),
                _dashboardUrl);
        }
        catch (UnauthorizedException)
        {
            // The message is set before the callback is awaited, so it is already visible if the
            // callback changes screens.
            ErrorMessage = Strings.Get("Register_SessionExpired_Error");
            await _sessionExpiredAction();
        }
        catch (HttpRequestException)
        {
            // Network-level failures are shown as being offline.
            ErrorMessage = Strings.Get("Register_Offline_Error");
        }
        catch (ApiException)
        {
            // Catches any ApiException not handled by an earlier clause.
            ErrorMessage = Strings.Get("Register_Generic_Error");
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    private string? GetValidationError()
    {
        // A whitespace-only name counts as missing.
        return string.IsNullOrWhiteSpace(DeviceName)
            ? Strings.Get("Register_DeviceName_Required_Error")
            : null;
    }
}
