using System.Diagnostics;

namespace TorraZo.App.Host;

// External URL/file open backed by the system (ShellExecute) file association.
internal sealed class ShellExternalActions : IExternalActions
{
    public void OpenUrl(string url) => Open(url);

    public void OpenFile(string path) => Open(path);

    /// <summary>
    /// Shell execute opens a URL or document with its associated handler instead of starting it as
    /// a program.
    /// </summary>
    private static void Open(string target) =>
        Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true })?.Dispose();
}
