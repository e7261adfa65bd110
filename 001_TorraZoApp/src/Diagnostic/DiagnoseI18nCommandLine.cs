namespace TorraZo.App.Diagnostic;

/// <summary>Detects <c>--diagnose-i18n [path]</c>, the headless string-table report for CI.</summary>
internal static class DiagnoseI18nCommandLine
{
    /// <summary>
    /// The switch may appear at any position, and case is ignored. The argument after it is the
    /// output path unless it is another switch; with no path the report goes to the console.
    /// </summary>
    public static bool TryParse(IReadOnlyList<string> args, out string? path) =>
        DiagnoseAdaptersCommandLine.TryParseSwitch(args, "--diagnose-i18n", out path);
}
