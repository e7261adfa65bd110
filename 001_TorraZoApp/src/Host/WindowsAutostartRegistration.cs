/*
 * Handles autostart through the TorraZo value under the per-user HKCU Run key. The async
 * IAutostartRegistration members wrap synchronous registry calls. The state is Enabled when
 * IsRegistered finds a value naming TorraZo.App.exe, and Disabled otherwise.
 */
using Microsoft.Win32;

namespace TorraZo.App.Host;

sealed class WindowsAutostartRegistration : IAutostartRegistration, ILegacyRunAutostart
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string EntryName = "TorraZo";

    public bool WarnWhenDisabledOnStartup => true;

    public Task<StartupTaskRegistrationState> GetStateAsync()
    {
        return Task.FromResult(
            IsRegistered()
                ? StartupTaskRegistrationState.Enabled
                : StartupTaskRegistrationState.Disabled);
    }

    public Task RegisterAsync(string executablePath)
    {
        Register(executablePath);
        return Task.CompletedTask;
    }

    public Task RemoveAsync()
    {
        Remove();
        return Task.CompletedTask;
    }

    public bool IsRegistered()
    {
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        // Uses the same match as PackagedRunKeyAutostart.IsRegistered: the value must name
        // TorraZo.App.exe.
        return runKey?.GetValue(EntryName) is string value
               && !string.IsNullOrWhiteSpace(value)
               && value.Contains("TorraZo.App.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// CreateSubKey opens the Run key, or creates it if it is absent.
    /// </summary>
    public void Register(string executablePath)
    {
        using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        // The path is stored in quotes so a path with spaces reads as one command. IsRegistered
        // later accepts it only if the path contains TorraZo.App.exe.
        runKey!.SetValue(EntryName, $"\"{executablePath}\"");
    }

    /// <summary>
    /// A missing Run key or a missing value both return without error.
    /// </summary>
    public void Remove()
    {
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        if (runKey is null)
        {
            return;
        }

        runKey.DeleteValue(EntryName, throwOnMissingValue: false);
    }
}
