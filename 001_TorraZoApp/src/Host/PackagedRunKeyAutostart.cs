using System.IO;
using TorraZo.App.Platform.Windows;

namespace TorraZo.App.Host;

// The app never deletes the legacy HKCU value directly (packaged-container safe).
internal sealed class PackagedRunKeyAutostart : ILegacyRunAutostart
{
    internal const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string EntryName = "TorraZo";

    private readonly IBreakawayProcessLauncher _launcher;

    public PackagedRunKeyAutostart()
        : this(new DesktopAppBreakaway())
    {
    }

    internal PackagedRunKeyAutostart(IBreakawayProcessLauncher launcher) =>
        _launcher = launcher;

    public bool IsRegistered()
    {
        using var runKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        // Only a value naming TorraZo.App.exe counts, so another program's value under the
        // same name is not treated as this app's entry.
        return runKey?.GetValue(EntryName) is string value
               && !string.IsNullOrWhiteSpace(value)
               && value.Contains("TorraZo.App.exe", StringComparison.OrdinalIgnoreCase);
    }

    // Breaks out of the package container by invoking the inbox reg.exe CLI.
    public void Remove()
    {
        _launcher.Launch(RegExePath(), BuildRegDeleteArguments());
    }

    /// <summary>
    /// An absolute path under the System folder, so the launch does not depend on a PATH lookup for
    /// reg.exe.
    /// </summary>
    internal static string RegExePath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "reg.exe");

    /// <summary>
    /// Must name the same key and value as RunKeyPath and EntryName. /f deletes without prompting.
    /// </summary>
    internal static string BuildRegDeleteArguments() =>
        @"delete ""HKCU\Software\Microsoft\Windows\CurrentVersion\Run"" /v TorraZo /f";
}
