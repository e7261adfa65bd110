/*
 * Backs the activation screen. It validates the email and activation code typed in, sends them to
 * the setup API, and on success stores the session token and records progress before moving on.
 * The bound properties raise change notices for their dependent flags (CanSubmit, HasError), so
 * the view enables the submit button only while the input is valid and no request is in flight.
 * API failures are turned into localized messages in ErrorMessage rather than thrown.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;
using TorraZo.App.Localization;
using TorraZo.Core.Api;
using TorraZo.Core.Credentials;

namespace TorraZo.App.Setup.ViewModels;

internal sealed partial class ActivateViewModel : ObservableObject
{
    private readonly ISetupApiClient _apiClient;
    private readonly ICredentialStore _credentialStore;
    private readonly SetupSessionState _sessionState;
    private readonly ISetupProgressStore _progressStore;
    private readonly IEmailPrefillProvider _emailPrefillProvider;
    /// <summary>
    /// Supplied by the caller and awaited only after a successful activation, to move to the next
    /// screen.
    /// </summary>
    private readonly Func<Task> _navigateNextAsync;

    private string _email = string.Empty;
    private string _activationCode = string.Empty;
    private string? _errorMessage;
    private bool _isSubmitting;

    public ActivateViewModel(
        ISetupApiClient apiClient,
        ICredentialStore credentialStore,
        SetupSessionState sessionState,
        ISetupProgressStore progressStore,
        IEmailPrefillProvider emailPrefillProvider,
        string dashboardUrl,
        Func<Task> navigateNextAsync)
    {
        _apiClient = apiClient;
        _credentialStore = credentialStore;
        _sessionState = sessionState;
        _progressStore = progressStore;
        _emailPrefillProvider = emailPrefillProvider;
        DashboardUrl = dashboardUrl;
        _navigateNextAsync = navigateNextAsync;
    }

    public string DashboardUrl { get; }

    public string Email
    {
        get => _email;
        set
        {
            // CanSubmit depends on validation of this value, so the view must be told to recompute
            // it.
            if (SetProperty(ref _email, value))
                OnPropertyChanged(nameof(CanSubmit));
        }
    }

    public string ActivationCode
    {
        get => _activationCode;
        set
        {
            if (SetProperty(ref _activationCode, value))
                OnPropertyChanged(nameof(CanSubmit));
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (SetProperty(ref _errorMessage, value))
                OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// Runs the full validation on every read, so it tracks Email and ActivationCode without being
    /// cached.
    /// </summary>
    public bool CanSubmit => !IsSubmitting && GetValidationError() is null;

    public bool IsSubmitting
    {
        get => _isSubmitting;
        private set
        {
            if (SetProperty(ref _isSubmitting, value))
                OnPropertyChanged(nameof(CanSubmit));
        }
    }

    /// <summary>
    /// A prefilled value comes from the session first, then from the OS suggestion, then an empty
    /// string. It is applied only while the field is blank, so calling this again never overwrites
    /// text the user typed.
    /// </summary>
    public void Initialize()
    {
        if (string.IsNullOrWhiteSpace(Email))
            Email = _sessionState.Email ?? _emailPrefillProvider.GetSuggestedEmail() ?? string.Empty;
    }

    public async Task SubmitAsync(CancellationToken cancellationToken = default)
    {
        // Guards against a second click arriving while an earlier submit is still awaiting the API
        // on the UI thread.
        if (IsSubmitting)
            return;

        var validationError = GetValidationError();
        if (validationError is not null)
        {
            ErrorMessage = validationError;
            return;
        }

        try
        {
            IsSubmitting = true;
            ErrorMessage = null;

            // The code is sent in its normalized form, the same form that validation checked.
            var normalizedCode = NormalizeCode(ActivationCode);
            var response = await _apiClient.Activate(Email.Trim(), normalizedCode, cancellationToken);

            // The token is stored under "session_token" and copied into the shared session state
            // before the progress snapshot is saved and the next screen is shown.
            _credentialStore.Set("session_token", response.SessionToken);
            _sessionState.Email = Email.Trim();
            _sessionState.AccountName = response.Name;
            _sessionState.SessionToken = response.SessionToken;
            // Records the Activate screen with no adapter, stamped in UTC.
            _progressStore.Save(new SetupProgressSnapshot(
                SetupScreenId.Activate,
                _sessionState.Email,
                AdapterMac: null,
                DateTimeOffset.UtcNow)
            {
                AccountName = _sessionState.AccountName
            });

            await _navigateNextAsync();
        }
        catch (InvalidActivationCodeException)
        {
            // The invalid and expired messages are format strings that take DashboardUrl as their
            // argument.
            ErrorMessage = string.Format(CultureInfo.CurrentCulture, Strings.Get("Activate_InvalidCode_Error"), DashboardUrl);
        }
        catch (ExpiredActivationCodeException)
        {
            ErrorMessage = string.Format(CultureInfo.CurrentCulture, Strings.Get("Activate_ExpiredCode_Error"), DashboardUrl);
        }
        catch (RateLimitException)
        {
            ErrorMessage = Strings.Get("Activate_RateLimit_Error");
        }
        catch (HttpRequestException)
        {
            // A transport failure is reported as being offline. Exception types not caught here,
            // such as cancellation, still pass through the finally block.
            ErrorMessage = Strings.Get("Activate_Offline_Error");
        }
        catch (ApiException)
        {
            ErrorMessage = Strings.Get("Activate_Generic_Error");
        }
        finally
        {
            // Runs on success, on a handled error and on a propagating exception alike, so the
            // submit button is always re-enabled.
            IsSubmitting = false;
        }
    }

    private string? GetValidationError()
    {
        if (string.IsNullOrWhiteSpace(Email))
            return Strings.Get("Activate_Email_Required_Error");

        if (!EmailRegex().IsMatch(Email.Trim()))
            return Strings.Get("Activate_Email_Invalid_Error");

        var normalizedCode = NormalizeCode(ActivationCode);
        // The code is valid only if it has exactly 6 letter-or-digit characters after normalizing.
        // For example, "ab3-x 9k" becomes "AB3X9K" and passes, while "ab3-x9" becomes "AB3X9" with
        // 5 characters and fails.
        if (normalizedCode.Length != 6 || !normalizedCode.All(char.IsLetterOrDigit))
            return Strings.Get("Activate_Code_Required_Error");

        return null;
    }

    /// <summary>
    /// Removes spaces and hyphens, trims any other leading or trailing whitespace, and upper-cases
    /// with invariant culture, so grouping and letter case do not matter.
    /// </summary>
    private static string NormalizeCode(string value)
    {
        return value
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Trim()
            .ToUpperInvariant();
    }

    [GeneratedRegex("^[^\\s@]+@[^\\s@]+\\.[^\\s@]+$")]
    private static partial Regex EmailRegex();
}
