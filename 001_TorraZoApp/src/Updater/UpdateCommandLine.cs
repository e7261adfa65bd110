/*
 * Reports whether any argument equals --check-update-now, ignoring case.
 */
namespace TorraZo.App.Updater;

internal static class UpdateCommandLine
{
    public static bool TryParseCheckUpdateNow(IReadOnlyList<string> args) =>
        args.Any(arg => string.Equals(arg, "--check-update-now", StringComparison.OrdinalIgnoreCase));
}
