/*
 * Checks CiHeadlessCommandLine.TryParse through a helper that folds its result and two out values
 * into one tuple. Flags match in any order and letter case, nothing is parsed without the
 * --ci-headless switch, and a missing email or activation code falls back to environment
 * variables, with every missing value named in one error.
 */
using TorraZo.App.CiHeadless;

namespace TorraZo.Tests.App;

public sealed class CiHeadlessCommandLineTests
{
    /// <summary>
    /// Packing the result, options and error into a tuple lets a test compare all three in one
    /// Assert.Equal.
    /// </summary>
    private static (CiHeadlessParseResult, CiHeadlessOptions?, string?) Parse(params string[] args)
    {
        var result = CiHeadlessCommandLine.TryParse(args, out var options, out var error);
        return (result, options, error);
    }

    [Fact]
    public void Parses_the_flags_in_any_order_and_case()
    {
        // Switch and flag names differ in case and order here, yet all four values land in their
        // fields unchanged.
        var (result, options, error) = Parse("--EMAIL", "a@b.c", "--backend-url", "http://127.0.0.1:5080", "--Ci-Headless", "--activation-code", "C1", "--mac-address", "AA-BB-CC-DD-EE-FF");

        Assert.Equal(CiHeadlessParseResult.Valid, result);
        Assert.Equal(new CiHeadlessOptions("a@b.c", "C1", "http://127.0.0.1:5080", "AA-BB-CC-DD-EE-FF"), options);
        Assert.Null(error);
    }

    [Fact]
    public void Without_the_switch_nothing_is_parsed() =>
        Assert.Equal((CiHeadlessParseResult.FlagAbsent, null, null), Parse("--email", "a@b.c", "--activation-code", "C1"));

    [Fact]
    public void Missing_email_and_code_come_from_the_environment_and_otherwise_are_both_reported()
    {
        // Environment variables are process-wide, so the finally block clears both names even if
        // an assertion fails.
        try
        {
            Environment.SetEnvironmentVariable("WOV_CI_EMAIL", "env@b.c");
            Environment.SetEnvironmentVariable("WOV_CI_ACTIVATION_CODE", "ENV");
            // The --email flag is followed by --x, so it gets no value and the environment email
            // fills in, while the command-line C1 beats the environment ENV; backend URL and MAC
            // stay null.
            Assert.Equal(new CiHeadlessOptions("env@b.c", "C1", null, null), Parse("--ci-headless", "--activation-code", "C1", "--email", "--x").Item2);

            Environment.SetEnvironmentVariable("WOV_CI_EMAIL", null);
            Environment.SetEnvironmentVariable("WOV_CI_ACTIVATION_CODE", null);
            // A code of one space counts as missing, and with both variables cleared the error
            // lists both required flags.
            var (result, options, error) = Parse("--ci-headless", "--activation-code", " ");
            Assert.Equal((CiHeadlessParseResult.Invalid, (CiHeadlessOptions?)null), (result, options));
            Assert.Contains("--email <address> (or WOV_CI_EMAIL env), --activation-code <code>", error);
        }
        finally
        {
            Environment.SetEnvironmentVariable("WOV_CI_EMAIL", null);
            Environment.SetEnvironmentVariable("WOV_CI_ACTIVATION_CODE", null);
        }
    }
}
