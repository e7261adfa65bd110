namespace TorraZo.App.Platform.Windows;

/// <summary>
/// Exit code and captured standard output of one <see cref="IProcessRunner"/> run. A run stopped by its
/// timeout has <see cref="TimedOut"/> set and no meaningful exit code.
/// </summary>
internal sealed record ProcessResult(
    int ExitCode,
    string StdOut,
    bool TimedOut = false);
