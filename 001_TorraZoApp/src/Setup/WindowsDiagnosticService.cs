/*
 * Checks, and tries to fix, three Windows settings that affect waking a computer through its
 * network adapter: the adapter's Wake on Magic Packet property, whether Windows lets the device
 * wake the computer, and fast startup. The first two run PowerShell scripts through the command
 * runner and read their output. Fast startup is read from the registry and the hibernation file.
 * EvaluateAsync returns the three results in that order. TryFixAsync runs one elevated fix and
 * then evaluates that check again. The public constructor wires the PowerShell runner and elevated
 * launcher; the internal one accepts substitutes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace TorraZo.App.Setup;

internal sealed class WindowsDiagnosticService : IDiagnosticService
{
    private readonly ICommandRunner _commandRunner;
    private readonly IElevatedProcessLauncher _elevatedProcessLauncher;

    public WindowsDiagnosticService()
        : this(new PowerShellCommandRunner(), new ElevatedProcessLauncher())
    {
    }

    internal WindowsDiagnosticService(ICommandRunner commandRunner, IElevatedProcessLauncher elevatedProcessLauncher)
    {
        _commandRunner = commandRunner;
        _elevatedProcessLauncher = elevatedProcessLauncher;
    }

    public async Task<IReadOnlyList<DiagnosticCheckResult>> EvaluateAsync(
        string? adapterDescription,
        string? adapterAlias,
        CancellationToken cancellationToken = default)
    {
        // Each check is awaited before the next begins, so the two PowerShell checks never
        // overlap.
        DiagnosticCheckResult wakeOnLanEnabled = await EvaluateWakeOnLanEnabledAsync(adapterDescription, adapterAlias, cancellationToken);
        DiagnosticCheckResult powerManagementWake = await EvaluatePowerManagementWakeAsync(adapterDescription, cancellationToken);
        DiagnosticCheckResult fastStartupDisabled = EvaluateFastStartupDisabled();

        return
        [
            wakeOnLanEnabled,
            powerManagementWake,
            fastStartupDisabled,
        ];
    }

    public async Task<DiagnosticCheckResult> TryFixAsync(
        DiagnosticCheckId checkId,
        string? adapterDescription,
        string? adapterAlias,
        CancellationToken cancellationToken = default)
    {
        try
        {
            switch (checkId)
            {
                case DiagnosticCheckId.WakeOnLanEnabled:
                    // The alias is preferred as the -Name selector, falling back to the
                    // description. Single quotes are doubled for the PowerShell single-quoted
                    // string, so Desk's NIC becomes 'Desk''s NIC'.
                    string wakeSelector = ResolveAliasIdentifier(adapterAlias, adapterDescription!);
                    await _elevatedProcessLauncher.RunPowerShellAsync(
                        $"Set-NetAdapterAdvancedProperty -Name '{EscapeSingleQuotes(wakeSelector)}' -DisplayName 'Wake on Magic Packet' -RegistryValue 1 -NoRestart -ErrorAction Stop",
                        cancellationToken);
                    break;
                case DiagnosticCheckId.PowerManagementWakeEnabled:
                    // The description sits inside a double-quoted string, so it is escaped with
                    // backticks. A nonzero powercfg exit code is passed on as the script's own
                    // exit code.
                    await _elevatedProcessLauncher.RunPowerShellAsync(
                        $$"""
powercfg -deviceenablewake "{{EscapeDoubleQuotes(adapterDescription!)}}"
if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }
""",
                        cancellationToken);
                    break;
                case DiagnosticCheckId.FastStartupDisabled:
                    // This fix only opens the Power Options page. The evaluation below runs
                    // straight away and reads whatever the registry and hibernation file show at
                    // that moment.
                    _elevatedProcessLauncher.OpenControlPanel("Microsoft.PowerOptions", "pageGlobalSettings");
                    break;
                default:
                    // This exception is not a Win32Exception, so the catch below does not handle
                    // it and it reaches the caller.
                    throw new ArgumentOutOfRangeException(nameof(checkId), checkId, null);
            }
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // Reached only when the launcher throws a Win32Exception with native code 1223. The
            // check is evaluated again and its manual hint and hint key are replaced. Both adapter
            // checks get a generic Device Manager hint.
            return checkId switch
            {
                DiagnosticCheckId.WakeOnLanEnabled => (await EvaluateWakeOnLanEnabledAsync(adapterDescription, adapterAlias, cancellationToken)) with
                {
                    ManualFixHint = "You can fix this manually in Device Manager if you prefer.",
                    ManualFixHintKey = "Diagnostic_ManualFix_DeviceManager_Generic",
                },
                DiagnosticCheckId.PowerManagementWakeEnabled => (await EvaluatePowerManagementWakeAsync(adapterDescription, cancellationToken)) with
                {
                    ManualFixHint = "You can fix this manually in Device Manager if you prefer.",
                    ManualFixHintKey = "Diagnostic_ManualFix_DeviceManager_Generic",
                },
                DiagnosticCheckId.FastStartupDisabled => EvaluateFastStartupDisabled() with
                {
                    ManualFixHint = "Open Power Options, choose what the power buttons do, then turn off Fast startup.",
                    ManualFixHintKey = "Diagnostic_ManualFix_FastStartup",
                },
                _ => throw new InvalidOperationException("Unhandled diagnostic fix path."),
            };
        }

        // After a fix that did not throw, the result comes from a fresh evaluation, not from the
        // fix command's output.
        return checkId switch
        {
            DiagnosticCheckId.WakeOnLanEnabled => await EvaluateWakeOnLanEnabledAsync(adapterDescription, adapterAlias, cancellationToken),
            DiagnosticCheckId.PowerManagementWakeEnabled => await EvaluatePowerManagementWakeAsync(adapterDescription, cancellationToken),
            DiagnosticCheckId.FastStartupDisabled => EvaluateFastStartupDisabled(),
            _ => throw new ArgumentOutOfRangeException(nameof(checkId), checkId, null),
        };
    }

    /// <summary>
    /// Uses the same alias-first selector as the fix and reads the first matching property's
    /// RegistryValue. A missing property prints DISABLED, and 1 or Enabled prints ENABLED.
    /// </summary>
    private async Task<DiagnosticCheckResult> EvaluateWakeOnLanEnabledAsync(string? adapterDescription, string? adapterAlias, CancellationToken cancellationToken)
    {
        string selector = ResolveAliasIdentifier(adapterAlias, adapterDescription!);
        CommandResult result = await _commandRunner.RunPowerShellAsync(
            $$"""
$prop = Get-NetAdapterAdvancedProperty -Name '{{EscapeSingleQuotes(selector)}}' -DisplayName 'Wake on Magic Packet' -ErrorAction SilentlyContinue | Select-Object -First 1 -ExpandProperty RegistryValue
if ($null -eq $prop) { 'DISABLED' }
elseif ($prop -match '^(1|Enabled)$') { 'ENABLED' }
else { 'DISABLED' }
""",
            cancellationToken);

        // Any run that prints nothing, including a failure, reports Error.
        bool enabled = result.StdOut.Contains("ENABLED", StringComparison.OrdinalIgnoreCase);
        // CanFix stays true even when the check is healthy; the hint and hint key are set only
        // when it is not.
        return new DiagnosticCheckResult(
            DiagnosticCheckId.WakeOnLanEnabled,
            "Wake-on-LAN enabled on NIC",
            enabled ? DiagnosticCheckStatus.Healthy : DiagnosticCheckStatus.Error,
            enabled ? "Wake on Magic Packet is enabled." : "Wake on Magic Packet is turned off for this adapter.",
            CanFix: true,
            ManualFixHint: enabled ? null : "Open Device Manager if you'd rather change this manually.",
            TitleKey: "Diagnostic_WakeOnLan_Title",
            DetailKey: enabled ? "Diagnostic_WakeOnLan_Enabled_Detail" : "Diagnostic_WakeOnLan_Disabled_Detail",
            ManualFixHintKey: enabled ? null : "Diagnostic_ManualFix_DeviceManager");
    }

    private async Task<DiagnosticCheckResult> EvaluatePowerManagementWakeAsync(string? adapterDescription, CancellationToken cancellationToken)
    {
        // wake_armed lists, by name, the devices allowed to wake the PC, and the list is compared
        // with the adapter description. A nonzero powercfg exit code ends the script with no
        // output, which reports Error.
        CommandResult result = await _commandRunner.RunPowerShellAsync(
            $$"""
$armed = powercfg -devicequery wake_armed
if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }
if ($armed | Where-Object { $_ -eq '{{EscapeSingleQuotes(adapterDescription!)}}' }) { 'ENABLED' } else { 'DISABLED' }
""",
            cancellationToken);

        bool enabled = result.StdOut.Contains("ENABLED", StringComparison.OrdinalIgnoreCase);
        // As with the Wake-on-LAN result, CanFix is true whatever the status.
        return new DiagnosticCheckResult(
            DiagnosticCheckId.PowerManagementWakeEnabled,
            "Power management allows wake",
            enabled ? DiagnosticCheckStatus.Healthy : DiagnosticCheckStatus.Error,
            enabled ? "Windows can wake this adapter." : "Windows is not allowed to wake this adapter.",
            CanFix: true,
            ManualFixHint: enabled ? null : "Use Device Manager to allow this device to wake the computer.",
            TitleKey: "Diagnostic_PowerManagement_Title",
            DetailKey: enabled ? "Diagnostic_PowerManagement_Enabled_Detail" : "Diagnostic_PowerManagement_Disabled_Detail",
            ManualFixHintKey: enabled ? null : "Diagnostic_ManualFix_PowerManagement");
    }

    /// <summary>
    /// Fast startup counts as disabled unless the registry value is set and nonzero and the
    /// hibernation file exists.
    /// </summary>
    private DiagnosticCheckResult EvaluateFastStartupDisabled()
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Power");
        object? rawValue = key?.GetValue("HiberbootEnabled");
        // A value of any type other than int is treated as absent.
        int? hiberbootEnabled = rawValue is int intValue ? intValue : null;
        // Falls back to C: when the SystemDrive variable is unset.
        string systemDrive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
        bool hibernationFilePresent = File.Exists(GetHibernationFilePath(systemDrive));
        bool disabled = !IsFastStartupEffectivelyEnabled(hiberbootEnabled, hibernationFilePresent);
        return BuildFastStartupResult(disabled);
    }

    /// <summary>
    /// All three conditions must hold: (1, true) gives true, while (1, false), (0, true) and (null,
    /// true) give false.
    /// </summary>
    internal static bool IsFastStartupEffectivelyEnabled(int? hiberbootEnabled, bool hibernationFilePresent)
    {
        return hiberbootEnabled.HasValue && hiberbootEnabled.Value != 0 && hibernationFilePresent;
    }

    internal static string GetHibernationFilePath(string systemDrive)
    {
        // The drive is used as given, so C: becomes C:\hiberfil.sys.
        return systemDrive + @"\hiberfil.sys";
    }

    /// <summary>
    /// CanFix is true only while the check fails. The "fix" only opens Power Options.
    /// </summary>
    internal static DiagnosticCheckResult BuildFastStartupResult(bool disabled)
    {
        // The hint text and key match those TryFixAsync attaches for fast startup when the
        // elevated launch fails with code 1223.
        return new DiagnosticCheckResult(
            DiagnosticCheckId.FastStartupDisabled,
            "Fast startup disabled",
            disabled ? DiagnosticCheckStatus.Healthy : DiagnosticCheckStatus.Error,
            disabled
                ? "Fast startup is already off."
                : "Fast startup may prevent wake from a full shutdown. Wake from sleep still works.",
            CanFix: !disabled,
            ManualFixHint: disabled ? null : "Open Power Options, choose what the power buttons do, then turn off Fast startup.",
            TitleKey: "Diagnostic_FastStartup_Title",
            DetailKey: disabled ? "Diagnostic_FastStartup_Disabled_Detail" : "Diagnostic_FastStartup_Enabled_Detail",
            ManualFixHintKey: disabled ? null : "Diagnostic_ManualFix_FastStartup");
    }

    private static string ResolveAliasIdentifier(string? alias, string description)
    {
        // A null, empty or whitespace alias falls back to the description.
        return string.IsNullOrWhiteSpace(alias) ? description : alias!;
    }

    private static string EscapeSingleQuotes(string value)
    {
        // Doubling is how a single quote is written inside a PowerShell single-quoted string.
        return value.Replace("'", "''", StringComparison.Ordinal);
    }

    private static string EscapeDoubleQuotes(string value)
    {
        // Backticks are escaped first so the backticks added before quotes and dollar signs are
        // not doubled again. For example, a"b$ becomes a`"b`$, which keeps PowerShell from ending
        // the string or expanding a variable.
        return value
            .Replace("`", "``", StringComparison.Ordinal)
            .Replace("\"", "`\"", StringComparison.Ordinal)
            .Replace("$", "`$", StringComparison.Ordinal);
    }
}
