/*
 * Presents one DiagnosticCheckResult for display. Title, detail, status label and manual-fix hint
 * are resolved through LocalizationManager each time they are read, so raising change
 * notifications on CultureChanged is enough to re-translate them. Apply swaps in a newer result
 * for the same row. The constructor subscribes to CultureChanged, so an owner must call Dispose to
 * unsubscribe.
 */
using TorraZo.App.Localization;

namespace TorraZo.App.Setup.ViewModels;

internal sealed class DiagnosticCheckViewModel : ObservableObject, IDisposable
{
    private readonly LocalizationManager _localization;
    private DiagnosticCheckStatus _status;
    /// <summary>
    /// Replaced by Apply; Id stays fixed from the constructor's result.
    /// </summary>
    private DiagnosticCheckResult _result;
    private bool _disposed;

    public DiagnosticCheckViewModel(DiagnosticCheckResult result)
        : this(result, LocalizationManager.Instance)
    {
    }

    internal DiagnosticCheckViewModel(DiagnosticCheckResult result, LocalizationManager localization)
    {
        _localization = localization;
        Id = result.Id;
        _result = result;
        _status = result.Status;
        _localization.CultureChanged += OnCultureChanged;
    }

    public DiagnosticCheckId Id { get; }

    public string Title => Resolve(_result.TitleKey, _result.Title);

    public DiagnosticCheckStatus Status
    {
        get => _status;
        private set
        {
            if (SetProperty(ref _status, value))
            {
                OnPropertyChanged(nameof(StatusLabel));
                OnPropertyChanged(nameof(ShouldShowFixButton));
            }
        }
    }

    /// <summary>
    /// Read through the field, so the label always matches the current Status.
    /// </summary>
    public string StatusLabel => _localization[StatusKey(_status)];

    public string Detail => Resolve(_result.DetailKey, _result.Detail);

    public bool CanFix => _result.CanFix;

    /// <summary>
    /// A key takes precedence over the literal hint.
    /// </summary>
    public string? ManualFixHint => _result.ManualFixHintKey is { } key
        ? _localization[key]
        : _result.ManualFixHint;

    public bool HasManualFixHint => !string.IsNullOrWhiteSpace(ManualFixHint);

    /// <summary>
    /// A fixable Warning or Error shows the button; a Healthy check never does.
    /// </summary>
    public bool ShouldShowFixButton => CanFix && Status != DiagnosticCheckStatus.Healthy;

    public void Apply(DiagnosticCheckResult result)
    {
        _result = result;
        // The Status setter raises its dependants only when the status changes, so the rest are
        // raised explicitly below.
        Status = result.Status;
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Detail));
        OnPropertyChanged(nameof(CanFix));
        OnPropertyChanged(nameof(ManualFixHint));
        OnPropertyChanged(nameof(HasManualFixHint));
        OnPropertyChanged(nameof(ShouldShowFixButton));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _localization.CultureChanged -= OnCultureChanged;
    }

    private void OnCultureChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Detail));
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(ManualFixHint));
        OnPropertyChanged(nameof(HasManualFixHint));
    }

    /// <summary>
    /// The literal is used only when no key is given.
    /// </summary>
    private string Resolve(string? key, string? literal) =>
        key is not null ? _localization[key] : literal;

    /// <summary>
    /// Any status other than Healthy or Warning maps to the error label.
    /// </summary>
    private static string StatusKey(DiagnosticCheckStatus status) => status switch
    {
        DiagnosticCheckStatus.Healthy => "Diagnostic_Status_Healthy",
        DiagnosticCheckStatus.Warning => "Diagnostic_Status_Warning",
        _ => "Diagnostic_Status_Error",
    };
}
