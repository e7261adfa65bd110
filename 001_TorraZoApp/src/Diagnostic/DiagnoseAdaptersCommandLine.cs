namespace TorraZo.App.Diagnostic;

/// <summary>Detects <c>--diagnose-adapters [path]</c>, the headless adapter report for CI.</summary>
internal static class DiagnoseAdaptersCommandLine
{
    /// <summary>
    /// The switch may appear at any position, and case is ignored. The argument after it is the
    /// output path unless it is another switch; with no path the report goes to the console.
    /// </summary>
    public static bool TryParse(IReadOnlyList<string> args, out string? path) =>
        TryParseSwitch(args, "--diagnose-adapters", out path);

    /// <summary><paramref name="flag"/> and its optional path, read as <see cref="TryParse"/> reads its own.</summary>
    internal static bool TryParseSwitch(IReadOnlyList<string> args, string flag, out string? path)
    {
        for (var i = 0; i < args.Count; i++)
        {
            if (!string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            path = i + 1 < args.Count && !args[i + 1].StartsWith("--", StringComparison.Ordinal)
                ? args[i + 1]
                : null;
            return true;
        }

        path = null;
        return false;
    }
}
