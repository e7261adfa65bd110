/*
 * Lets the user choose which network adapter's MAC the setup records, either by picking from an
 * enumerated list or by typing a MAC by hand. Initialize enumerates adapters and keeps those that
 * are connected, wake-capable and not virtual, VPN or Bluetooth. It then either commits a lone
 * Ethernet adapter and continues at once, or fills VisibleAdapters with a preselection.
 * SelectedAdapter and ManualMacAddress exclude each other: setting either one clears the other.
 * Committing writes the choice into the shared SetupSessionState, saves a progress snapshot, and
 * then invokes the continue callback.
 */
using TorraZo.App.Localization;
using TorraZo.Core;
using TorraZo.Core.Logging;
using TorraZo.Core.Network;

namespace TorraZo.App.Setup.ViewModels;

internal sealed class AdapterViewModel : ObservableObject
{
    private readonly INetworkAdapterEnumerator _adapterEnumerator;
    private readonly SetupSessionState _sessionState;
    private readonly ISetupProgressStore _progressStore;
    private readonly Action _continueAction;
    private readonly ILogger _logger;
    private NetworkAdapter? _selectedAdapter;
    private IReadOnlyList<NetworkAdapter> _allAdapters = Array.Empty<NetworkAdapter>();
    private IReadOnlyList<NetworkAdapter> _visibleAdapters = Array.Empty<NetworkAdapter>();
    private string? _warningMessage;
    private bool _isEmptyStateVisible;
    private string _manualMacAddress = string.Empty;
    private bool _showManualMacError;
    /// <summary>
    /// True while one selection setter is clearing the other, so the nested setter skips its own
    /// clearing step and does not try to clear back.
    /// </summary>
    private bool _mutualExclusionInProgress;

    public AdapterViewModel(
        INetworkAdapterEnumerator adapterEnumerator,
        SetupSessionState sessionState,
        ISetupProgressStore progressStore,
        Action continueAction,
        ILogger logger,
        string setupGuideUrl)
    {
        _adapterEnumerator = adapterEnumerator;
        _sessionState = sessionState;
        _progressStore = progressStore;
        _continueAction = continueAction;
        _logger = logger;
        SetupGuideUrl = setupGuideUrl;
    }

    public string SetupGuideUrl { get; }

    public IReadOnlyList<NetworkAdapter> VisibleAdapters
    {
        get => _visibleAdapters;
        private set
        {
            // CanShowAllAdapters compares against the visible count, so it must be re-raised
            // whenever the list changes.
            if (SetProperty(ref _visibleAdapters, value))
            {
                OnPropertyChanged(nameof(CanShowAllAdapters));
            }
        }
    }

    public NetworkAdapter? SelectedAdapter
    {
        get => _selectedAdapter;
        set
        {
            if (SetProperty(ref _selectedAdapter, value))
            {
                // A null assignment, such as the one ManualMacAddress makes, leaves the typed MAC
                // alone.
                if (value is not null && !_mutualExclusionInProgress)
                {
                    // Picking an adapter dismisses any previously-typed MAC.
                    _mutualExclusionInProgress = true;
                    try
                    {
                        ManualMacAddress = string.Empty;
                    }
                    finally
                    {
                        _mutualExclusionInProgress = false;
                    }
                }

                OnPropertyChanged(nameof(CanContinue));
            }
        }
    }

    public string ManualMacAddress
    {
        get => _manualMacAddress;
        set
        {
            // Captured before the field is overwritten, and empty counts as valid. The log below
            // therefore fires only on a transition into an invalid value: two invalid values in a
            // row log once.
            bool wasValid = string.IsNullOrEmpty(_manualMacAddress)
                || TryParse(_manualMacAddress, out _);
            // Null becomes empty, so the field and its derived properties never see null.
            string normalized = value ?? string.Empty;
            if (SetProperty(ref _manualMacAddress, normalized))
            {
                if (!string.IsNullOrEmpty(normalized) && !_mutualExclusionInProgress)
                {
                    _mutualExclusionInProgress = true;
                    try
                    {
                        SelectedAdapter = null;
                    }
                    finally
                    {
                        _mutualExclusionInProgress = false;
                    }
                }

                // Only non-empty text that fails parsing is invalid, so clearing the box also
                // clears the error.
                bool isInvalid = !string.IsNullOrEmpty(normalized) && !TryParse(normalized, out _);
                if (wasValid && isInvalid)
                {
                    // Only the length is logged, never the typed text.
                    _logger.Log(LogLevel.Info, "manual_mac_invalid", new { length = normalized.Length });
                }

                ShowManualMacError = isInvalid;
                // The list is disabled as long as any text is typed, valid or not.
                OnPropertyChanged(nameof(IsAdapterListEnabled));
                OnPropertyChanged(nameof(CanContinue));
            }
        }
    }

    public bool ShowManualMacError
    {
        get => _showManualMacError;
        private set => SetProperty(ref _showManualMacError, value);
    }

    public bool IsManualMacExpanded { get; set; }

    public bool IsAdapterListEnabled => string.IsNullOrEmpty(ManualMacAddress);

    public string? WarningMessage
    {
        get => _warningMessage;
        private set
        {
            if (SetProperty(ref _warningMessage, value))
            {
                OnPropertyChanged(nameof(HasWarning));
            }
        }
    }

    public bool IsEmptyStateVisible
    {
        get => _isEmptyStateVisible;
        private set => SetProperty(ref _isEmptyStateVisible, value);
    }

    /// <summary>
    /// An adapter takes precedence; otherwise the typed text must parse as a MAC.
    /// </summary>
    public bool CanContinue =>
        SelectedAdapter is not null ||
        (!string.IsNullOrEmpty(ManualMacAddress) && TryParseManualMac(out _));

    public bool HasWarning =>
        !string.IsNullOrWhiteSpace(WarningMessage);

    /// <summary>
    /// True when show-all would list more than is visible. For example, five enumerated adapters
    /// including one Bluetooth give four candidates; with one Ethernet visible, 4 &gt; 1.
    /// </summary>
    public bool CanShowAllAdapters =>
        ShowAllCandidates.Count() > VisibleAdapters.Count;

    /// <summary>
    /// What show-all lists: every enumerated adapter except Bluetooth.
    /// </summary>
    private IEnumerable<NetworkAdapter> ShowAllCandidates =>
        _allAdapters.Where(adapter => adapter.Kind != AdapterKind.Bluetooth);

    /// <summary>
    /// Passing false for allowAutoSkip keeps the user on this screen even when exactly one Ethernet
    /// adapter qualifies.
    /// </summary>
    public void Initialize(bool allowAutoSkip = true)
    {
        _allAdapters = _adapterEnumerator.Enumerate();

        NetworkAdapter[] connectedAdapters = _allAdapters
            .Where(adapter => adapter.IsConnected && adapter.IsWakeCapable)
            .Where(adapter => adapter.Kind is not (AdapterKind.Virtual or AdapterKind.Vpn or AdapterKind.Bluetooth))
            .ToArray();

        NetworkAdapter[] ethernetAdapters = connectedAdapters
            .Where(adapter => adapter.Kind == AdapterKind.Ethernet)
            .ToArray();

        NetworkAdapter[] wifiAdapters = connectedAdapters
            .Where(adapter => adapter.Kind == AdapterKind.WiFi)
            .ToArray();

        // Reset so a repeated Initialize does not keep a warning or empty state from the previous
        // run.
        WarningMessage = null;
        IsEmptyStateVisible = false;

        // The adapter is committed with the confirmation banner and the screen is skipped;
        // VisibleAdapters is left untouched.
        if (ethernetAdapters.Length == 1 && allowAutoSkip)
        {
            SelectAdapter(ethernetAdapters[0], showConfirmationBanner: true);
            _continueAction();
            return;
        }

        // Reached with several Ethernet adapters, or with one when auto-skip is off. Only Ethernet
        // is listed and the first is preselected.
        if (ethernetAdapters.Length >= 1)
        {
            VisibleAdapters = ethernetAdapters;
            SelectedAdapter = ethernetAdapters[0];
            return;
        }

        // A lone Wi-Fi adapter is preselected, but the screen shows a warning.
        if (ethernetAdapters.Length == 0 && wifiAdapters.Length == 1)
        {
            VisibleAdapters = wifiAdapters;
            SelectedAdapter = wifiAdapters[0];
            WarningMessage = Strings.Get("Adapter_WiFi_Warning");
            return;
        }

        // Fallback: every filtered candidate is listed with nothing preselected. For example, two
        // Wi-Fi adapters are both listed. An empty result switches on the empty state.
        VisibleAdapters = connectedAdapters;
        if (VisibleAdapters.Count == 0)
        {
            IsEmptyStateVisible = true;
        }
    }

    /// <summary>
    /// Drops the connectivity, wake and kind filters except Bluetooth. If nothing is selected, the
    /// first candidate is picked, and that assignment also clears any typed MAC.
    /// </summary>
    public void ShowAllAdapters()
    {
        VisibleAdapters = ShowAllCandidates.ToArray();

        if (SelectedAdapter is null)
        {
            SelectedAdapter = VisibleAdapters.FirstOrDefault();
        }
    }

    /// <summary>
    /// The selected adapter wins over typed text. If neither is usable, nothing is saved and the
    /// callback is not invoked.
    /// </summary>
    public void Continue()
    {
        if (SelectedAdapter is not null)
        {
            SelectAdapter(SelectedAdapter, showConfirmationBanner: false);
            _continueAction();
            return;
        }

        if (TryParseManualMac(out string normalizedMac))
        {
            // Only the separator style is logged, not the address.
            _logger.Log(LogLevel.Info, "manual_mac_entry_used", new
            {
                format = ClassifyMacFormat(_manualMacAddress),
            });
            SelectManualMac(normalizedMac);
            _continueAction();
        }
    }

    private bool TryParseManualMac(out string normalizedMac) =>
        TryParse(_manualMacAddress, out normalizedMac);

    /// <summary>
    /// Whitespace-only input fails early. Otherwise the parsed bytes are rewritten as uppercase
    /// two-digit hex joined by colons, e.g. bytes 0x0A, 0x1B become "0A:1B". Only FormatException
    /// is turned into false; other exceptions propagate.
    /// </summary>
    private static bool TryParse(string? raw, out string normalizedMac)
    {
        normalizedMac = string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        try
        {
            byte[] bytes = MacAddressParser.Parse(raw);
            normalizedMac = string.Join(':', bytes.Select(b => b.ToString("X2")));
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static string ClassifyMacFormat(string raw)
    {
        // Colon is checked first, so text containing both colons and dashes is classed as colon.
        if (raw.Contains(':'))
        {
            return "colon";
        }

        if (raw.Contains('-'))
        {
            return "dash";
        }

        return "bare";
    }

    /// <summary>
    /// Name and alias are cleared. DiagnosticViewModel then has neither, and shows its
    /// adapter-not-selected row instead of running checks.
    /// </summary>
    private void SelectManualMac(string normalizedMac)
    {
        _sessionState.SelectedAdapterMac = normalizedMac;
        _sessionState.SelectedAdapterName = null;
        _sessionState.SelectedAdapterAlias = null;
        _sessionState.ShowAdapterConfirmationBanner = false;

        _progressStore.Save(new SetupProgressSnapshot(
            LastScreenCompleted: SetupScreenId.Adapter,
            Email: _sessionState.Email,
            AdapterMac: normalizedMac,
            Timestamp: DateTimeOffset.UtcNow)
        {
            AccountName = _sessionState.AccountName,
        });
    }

    /// <summary>
    /// Name and alias are kept in both session state and the snapshot, because the diagnostic
    /// screen evaluates by them.
    /// </summary>
    private void SelectAdapter(NetworkAdapter adapter, bool showConfirmationBanner)
    {
        _sessionState.SelectedAdapterMac = adapter.MacAddress;
        _sessionState.SelectedAdapterName = adapter.Name;
        _sessionState.SelectedAdapterAlias = adapter.Alias;
        _sessionState.ShowAdapterConfirmationBanner = showConfirmationBanner;

        _progressStore.Save(new SetupProgressSnapshot(
            LastScreenCompleted: SetupScreenId.Adapter,
            Email: _sessionState.Email,
            AdapterMac: adapter.MacAddress,
            Timestamp: DateTimeOffset.UtcNow)
        {
            AdapterName = adapter.Name,
            AdapterAlias = adapter.Alias,
            ShowAdapterConfirmationBanner = showConfirmationBanner,
            AccountName = _sessionState.AccountName,
        });
    }
}
