/*
 * Holds the exit code and the captured standard output and error text of one finished command run.
 */
namespace TorraZo.App.Setup;

internal sealed record CommandResult(
    int ExitCode,
    string StdOut,
    string StdErr);
