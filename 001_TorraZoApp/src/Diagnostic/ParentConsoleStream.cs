using System.Runtime.InteropServices;

namespace TorraZo.App.Diagnostic;

/// <summary>
/// Where the headless reports of this windowed program go when no file is given: the console of the
/// process that started it, else standard output.
/// </summary>
internal static class ParentConsoleStream
{
    private const int AttachParentProcess = -1;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int processId);

    /// <summary>
    /// A windowed program starts without a console. Attaching to the parent's gives the standard
    /// handles that console; output the parent already redirected to a file or pipe stays there.
    /// </summary>
    public static TextWriter OpenForOutput()
    {
        if (OperatingSystem.IsWindows())
        {
            AttachConsole(AttachParentProcess);
        }

        return new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
    }
}
