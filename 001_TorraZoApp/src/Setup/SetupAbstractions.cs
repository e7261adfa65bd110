/*
 * Declares the setup wizard's contracts. They cover account activation and device registration
 * against the API, adapter diagnostics and automatic fixes for wake-on-LAN, power-management wake
 * and fast startup, and elevated PowerShell or Control Panel launches. They also cover email
 * prefill, the computer name and a persisted progress snapshot that can be loaded, saved and
 * deleted.
 */
using TorraZo.Core.Api;

namespace TorraZo.App.Setup;

internal enum DiagnosticCheckId
{
    WakeOnLanEnabled,
    PowerManagementWakeEnabled,
    FastStartupDisabled,
}

internal enum DiagnosticCheckStatus
{
    Healthy,
    Warning,
    Error,
}

internal interface ICommandRunner
{
    Task<CommandResult> RunPowerShellAsync(string script, CancellationToken cancellationToken = default);
}

internal interface IComputerNameProvider
{
    string GetComputerName();
}

internal interface IDiagnosticService
{
    Task<IReadOnlyList<DiagnosticCheckResult>> EvaluateAsync(string adapterDescription, string adapterAlias, CancellationToken cancellationToken = default);
    /// <summary>
    /// TryFixAsync takes one check id and the same adapter description and alias as EvaluateAsync,
    /// and returns that check's result.
    /// </summary>
    Task<DiagnosticCheckResult> TryFixAsync(DiagnosticCheckId checkId, string adapterDescription, string adapterAlias, CancellationToken cancellationToken = default);
}

internal interface IElevatedProcessLauncher
{
    Task RunPowerShellAsync(string script, CancellationToken cancellationToken = default);
    void OpenControlPanel(string pageName, string pageArgument);
}

internal interface IEmailPrefillProvider
{
    string GetSuggestedEmail();
}

internal interface ISetupApiClient
{
    Task<ActivateResponse> Activate(string email, string activationCode, CancellationToken cancellationToken = default);
    Task<RegisterDeviceResponse> RegisterDevice(string sessionToken, string deviceName, string macAddress, CancellationToken cancellationToken = default);
}

internal interface ISetupProgressStore
{
    SetupProgressSnapshot Load();
    void Save(SetupProgressSnapshot snapshot);
    void Delete();
}

/// <summary>
/// LanguagePicker is pinned to 4 while Activate restarts at 0, so Adapter, Register and Diagnostic
/// take 1, 2 and 3. The numeric order therefore differs from the declaration order, and casting 4
/// yields LanguagePicker.
/// </summary>
public enum SetupScreenId
{
    LanguagePicker = 4,
    Activate = 0,
    Adapter,
    Register,
    Diagnostic,
}

public enum SetupStepState
{
    Done,
    Active,
    Upcoming,
}
