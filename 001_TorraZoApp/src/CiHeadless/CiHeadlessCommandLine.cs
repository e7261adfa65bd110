/*
 * Scans an argument list for the CI headless switch and for email, activation-code, backend-URL
 * and MAC values. It returns one of three CiHeadlessParseResult values and puts either the options
 * or an error message in the out parameters. Flags match case-insensitively in any position, and
 * unknown tokens are skipped. Only after the switch is found are a missing email and activation
 * code filled from environment variables. Only those two are required; the backend URL and MAC
 * stay null when absent.
 */
using System.Collections.Generic;

namespace TorraZo.App.CiHeadless;

/// <summary>
/// Detect and parse the CI headless launch flags from <c>App.xaml.cs</c>.
///
/// <para>Recognised forms:</para>
/// <code>
/// TorraZo.App.exe --ci-headless --email &lt;addr&gt; --activation-code &lt;code&gt;
///                     --backend-url &lt;url&gt; [--mac-address &lt;mac&gt;]
/// </code>
///
/// <para>The function is split out from <c>App.xaml.cs</c> so it can be unit-tested
/// without standing up WPF. Inputs: the argv array. Outputs: a
/// <see cref="CiHeadlessOptions"/> instance OR an empty result + diagnostic
/// message describing what's missing. Validation order:</para>
///
/// <list type="number">
///   <item><description>If <c>--ci-headless</c> absent → return <see langword="null"/>
///     (caller treats this as the normal interactive path).</description></item>
///   <item><description>If <c>--ci-headless</c> present but required args are
///     missing → return <see langword="null"/> + error message.</description></item>
///   <item><description>Otherwise return the populated options.</description></item>
/// </list>
/// </summary>
internal static class CiHeadlessCommandLine
{
    /// <summary>
    /// Try to parse the CI flags out of the supplied argv.
    /// </summary>
    public static CiHeadlessParseResult TryParse(
        IReadOnlyList<string> args,
        out CiHeadlessOptions? options,
        out string? errorMessage)
    {
        // Both outs are cleared first, so FlagAbsent leaves them null and each result sets at most
        // one of them.
        options = null;
        errorMessage = null;

        // Values are collected whether or not the switch has been seen yet, so the switch may come
        // before or after them.
        var sawFlag = false;
        string? email = null;
        string? activationCode = null;
        string? backendUrl = null;
        string? macAddress = null;

        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];

            if (string.Equals(arg, "--ci-headless", System.StringComparison.OrdinalIgnoreCase))
            {
                sawFlag = true;
                continue;
            }
            if (string.Equals(arg, "--email", System.StringComparison.OrdinalIgnoreCase))
            {
                // A value is consumed only when a next token exists and does not start with two
                // dashes; otherwise the flag is dropped and the next token is read as a flag of
                // its own. Example: --email --activation-code X leaves email null and sets the
                // code to X. A repeated flag keeps its last value.
                if (i + 1 < args.Count && !args[i + 1].StartsWith("--", System.StringComparison.Ordinal))
                {
                    email = args[i + 1];
                    i++;
                }
                continue;
            }
            if (string.Equals(arg, "--activation-code", System.StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 < args.Count && !args[i + 1].StartsWith("--", System.StringComparison.Ordinal))
                {
                    activationCode = args[i + 1];
                    i++;
                }
                continue;
            }
            if (string.Equals(arg, "--backend-url", System.StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 < args.Count && !args[i + 1].StartsWith("--", System.StringComparison.Ordinal))
                {
                    backendUrl = args[i + 1];
                    i++;
                }
                continue;
            }
            if (string.Equals(arg, "--mac-address", System.StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 < args.Count && !args[i + 1].StartsWith("--", System.StringComparison.Ordinal))
                {
                    macAddress = args[i + 1];
                    i++;
                }
                continue;
            }
        }

        // Without the switch, all parsed values are discarded and no environment lookup happens.
        if (!sawFlag)
        {
            return CiHeadlessParseResult.FlagAbsent;
        }

        // Resolve credentials from environment variables when not supplied
        // as CLI args. CLI args still win (richer signal for direct invocation /
        // local repro); env vars keep the email and activation code out of the
        // launch argv so they are not echoed into test logs.
        if (string.IsNullOrWhiteSpace(activationCode))
        {
            // A whitespace-only argument counts as absent, so the environment value replaces it;
            // an unset or blank variable leaves the field missing for the guard below.
            activationCode = System.Environment.GetEnvironmentVariable("WOV_CI_ACTIVATION_CODE");
        }
        if (string.IsNullOrWhiteSpace(email))
        {
            email = System.Environment.GetEnvironmentVariable("WOV_CI_EMAIL");
        }

        // Required-arg guard. Only the email and activation code are required here;
        // --backend-url and --mac-address are passed through as supplied.
        var missing = new List<string>(2);
        if (string.IsNullOrWhiteSpace(email))
        {
            missing.Add("--email <address> (or WOV_CI_EMAIL env)");
        }
        if (string.IsNullOrWhiteSpace(activationCode))
        {
            missing.Add("--activation-code <code> (or WOV_CI_ACTIVATION_CODE env)");
        }

        if (missing.Count > 0)
        {
            // Every missing item goes into one comma-separated message, so a single run reports
            // all gaps; the usage text after it is fixed and does not depend on the input.
            errorMessage = $"--ci-headless requires: {string.Join(", ", missing)}. " +
                           $"Usage: TorraZo.App.exe --ci-headless --email <addr> --activation-code <code> --backend-url <url> [--mac-address <mac>] (backend URL also accepted via WOV_BACKEND_URL; compiled prod default is refused, #3123)";
            return CiHeadlessParseResult.Invalid;
        }

        // The null-forgiving operators rely on the guard above. Values are passed on untrimmed,
        // and the backend URL and MAC may be null or blank.
        options = new CiHeadlessOptions(email!, activationCode!, backendUrl, macAddress);
        return CiHeadlessParseResult.Valid;
    }
}

/// <summary>
/// With Valid only options is set, with Invalid only errorMessage, and with FlagAbsent neither.
/// </summary>
public enum CiHeadlessParseResult
{
    /// <summary>No <c>--ci-headless</c> flag — normal interactive launch.</summary>
    FlagAbsent,

    /// <summary><c>--ci-headless</c> present and required args present.</summary>
    Valid,

    /// <summary><c>--ci-headless</c> present but args were missing/malformed.</summary>
    Invalid,
}
