using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TorraZo.Core.Configuration
{
    /// <summary>
    /// Resolves which backend URL the daemon should target at startup, and
    /// validates the resulting URL against an allowlist that prevents the
    /// daemon from being pointed at an arbitrary attacker-controlled host.
    /// </summary>
    /// <remarks>
    /// <para>Precedence (highest to lowest):</para>
    /// <list type="number">
    /// <item>--backend-url CLI argument (the launcher passes this last so it
    ///       always wins over any stale state)</item>
    /// <item>WOV_BACKEND_URL environment variable (CI smokes, ad-hoc dev runs)</item>
    /// <item>backendUrl persisted in agent-config.json (post-pairing reuse)</item>
    /// <item>AgentConfig.Default.BackendUrl compiled default — the single public
    ///       production URL</item>
    /// </list>
    /// </remarks>
    public static class BackendUrlResolver
    {
        /// <summary>
        /// These two names form the launch contract. Renaming either changes what the launcher or
        /// environment must supply.
        /// </summary>
        public const string EnvironmentVariableName = "WOV_BACKEND_URL";
        public const string CommandLineFlag = "--backend-url";

        /// <summary>
        /// Compiled production backend, used when no override applies.
        /// </summary>
        public static string CompiledDefault => AgentConfig.Default.BackendUrl;

        /// <summary>
        /// Picks the effective backend URL using the documented precedence —
        /// CLI &gt; env &gt; persisted &gt; compiled Default — and fail-closes on
        /// an un-allowlisted CLI/env value rather than silently rewriting it
        /// to something else. Delegates to <see cref="ResolveDetailed"/> and
        /// drops the source enum for callers that don't need it.
        /// </summary>
        /// <exception cref="ArgumentException">
        /// Thrown when the winning CLI or env value (the deliberate per-launch
        /// overrides) is not on the allowlist. The daemon refuses to start
        /// against an unexpected URL.
        /// </exception>
        public static string Resolve(string? cliArg, string? envValue, string? persistedValue)
        {
            return ResolveDetailed(cliArg, envValue, persistedValue).Url;
        }

        /// <summary>
        /// Same precedence as <see cref="Resolve"/> but returns both the URL
        /// AND the source enum so the daemon's startup log and the UI's
        /// diagnostics panel can render "Target: &lt;url&gt; (from &lt;source&gt;)".
        /// </summary>
        /// <exception cref="ArgumentException">
        /// Thrown when the winning CLI or env value is not on the allowlist.
        /// </exception>
        public static BackendUrlResolution ResolveDetailed(string? cliArg, string? envValue, string? persistedValue)
        {
            // An empty or whitespace-only CLI value counts as absent and falls through to the
            // environment variable instead of failing.
            if (!string.IsNullOrWhiteSpace(cliArg))
            {
                // A set but disallowed override throws rather than falling through, so a bad CLI
                // value never silently yields the env or persisted URL.
                RequireAllowed(cliArg, nameof(cliArg), "--backend-url CLI argument");
                return new BackendUrlResolution(cliArg, BackendUrlSource.Cli);
            }

            if (!string.IsNullOrWhiteSpace(envValue))
            {
                RequireAllowed(envValue, nameof(envValue), $"{EnvironmentVariableName} environment variable");
                return new BackendUrlResolution(envValue, BackendUrlSource.Env);
            }

            // Unlike CLI and env, a disallowed persisted value does not throw. It is ignored and
            // the compiled default is used, so a bad config file cannot stop startup.
            if (!string.IsNullOrWhiteSpace(persistedValue) && IsAllowed(persistedValue))
            {
                return new BackendUrlResolution(persistedValue, BackendUrlSource.Persisted);
            }

            // The compiled default is returned without an allowlist check. It must keep matching
            // AllowedHostPattern, or DashboardUrlFor and the persister will reject it.
            return new BackendUrlResolution(CompiledDefault, BackendUrlSource.CompiledDefault);
        }

        /// <summary>
        /// Validates a backend URL against the daemon's allowlist. Only HTTPS
        /// URLs of a fixed set of host shapes are accepted — the daemon sends
        /// a long-lived auth token to whatever URL it points at, so an
        /// unchecked host would be a direct credential exposure:
        /// <list type="bullet">
        /// <item>service-host.example — apex</item>
        /// <item>api.service-host.example — production API</item>
        /// <item>staging.service-host.example / api.staging.service-host.example — staging</item>
        /// <item>api-pr-&lt;n&gt;.staging.service-host.example / pr-&lt;n&gt;.staging.service-host.example — per-PR previews</item>
        /// </list>
        /// </summary>
        public static bool IsAllowed(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            return AllowedHostPattern.IsMatch(url);
        }

        /// <summary>
        /// Resolved human-facing dashboard URL for the backend a daemon is
        /// talking to. In production <paramref name="backendUrl"/> is
        /// <c>https://api.service-host.example</c> and the dashboard lives at
        /// <c>https://service-host.example/dashboard/</c>. PR previews derive
        /// predictably: <c>api-pr-30.staging.service-host.example</c>
        /// → <c>pr-30.staging.service-host.example/dashboard/</c>.
        /// Throws when <paramref name="backendUrl"/> fails the allowlist.
        /// </summary>
        public static string DashboardUrlFor(string backendUrl)
        {
            var baseUrl = WebBaseUrlFor(backendUrl);
            return $"{baseUrl}dashboard/";
        }

        /// <summary>
        /// Setup-guide URL for the same backend the daemon is pointed at.
        /// Same throwing contract as DashboardUrlFor.
        /// </summary>
        public static string SetupGuideUrlFor(string backendUrl)
        {
            var baseUrl = WebBaseUrlFor(backendUrl);
            return $"{baseUrl}setup-guide/";
        }

        private static string WebBaseUrlFor(string backendUrl)
        {
            RequireAllowed(backendUrl, nameof(backendUrl), "backend URL");
            // The allowlist check runs first, so Uri construction only ever sees a well-formed
            // HTTPS origin here.
            var host = new Uri(backendUrl).Host;
            string webHost;
            switch (host)
            {
                case "api.service-host.example":
                    webHost = "service-host.example";
                    break;
                case "api.staging.service-host.example":
                    webHost = "staging.service-host.example";
                    break;
                case "service-host.example":
                    webHost = "service-host.example";
                    break;
                case "staging.service-host.example":
                    webHost = "staging.service-host.example";
                    break;
                default:
                    // Only preview hosts reach this branch, because the allowlist has already
                    // rejected every other shape.
                    if (host.StartsWith("api-pr-", StringComparison.Ordinal))
                    {
                        // Drops only the leading "api-". For example,
                        // "api-pr-7.staging.service-host.example" becomes
                        // "pr-7.staging.service-host.example".
                        webHost = host.Substring("api-".Length);
                    }
                    else if (host.StartsWith("pr-", StringComparison.Ordinal))
                    {
                        webHost = host;
                    }
                    else
                    {
                        webHost = host;
                    }
                    break;
            }
            // The trailing slash lets DashboardUrlFor and SetupGuideUrlFor append their segments
            // directly.
            return $"https://{webHost}/";
        }

        /// <summary>
        /// Permitted backend URLs: the apex, api., staging. and api.staging.
        /// hosts, plus api-pr-&lt;n&gt; / pr-&lt;n&gt; previews under staging.
        /// </summary>
        private static readonly Regex AllowedHostPattern = new(
            @"^https://((api|staging|api\.staging)\.|(api-pr-|pr-)[a-z0-9-]+\.staging\.)?service-host\.example$",
            RegexOptions.CultureInvariant,
            // Prevent regex-DoS by bounding processing time.
            matchTimeout: TimeSpan.FromMilliseconds(100));

        /// <summary>
        /// Validates an explicit per-launch override like the launcher's
        /// --backend-url. Fails closed so a launcher bug or hostile shell
        /// cannot persist an arbitrary host.
        /// </summary>
        private static void RequireAllowed(string url, string paramName, string source)
        {
            // paramName tells the caller which argument was rejected. A regex timeout from
            // IsAllowed propagates as RegexMatchTimeoutException, not ArgumentException.
            if (!IsAllowed(url))
            {
                throw new ArgumentException(
                    $"Backend URL '{url}' from {source} is not in the allowed host list. " +
                    $"The daemon only accepts TorraZo production and staging URLs over HTTPS. " +
                    $"See agent/README.md (Pointing at staging) for the allowlist.",
                    paramName);
            }
        }

        /// <summary>
        /// Pulls a --backend-url CLI value out of an args array. Recognized
        /// forms:
        /// <list type="bullet">
        /// <item><c>--backend-url https://example.com</c> (separate token)</item>
        /// <item><c>--backend-url=https://example.com</c> (single token)</item>
        /// </list>
        /// When the flag is repeated the LAST occurrence wins, matching how
        /// most CLI parsers behave and the launcher's append-only ordering.
        /// Returns null when the flag is absent or has no value following it.
        /// </summary>
        public static string? ExtractCommandLineOverride(IReadOnlyList<string> args)
        {
            string? found = null;
            for (var i = 0; i < args.Count; i++)
            {
                var arg = args[i];
                if (arg == CommandLineFlag)
                {
                    // A following token that starts with "--" is treated as the next flag, not as
                    // a value. This occurrence then yields nothing, and any earlier value stays.
                    if (i + 1 < args.Count && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                    {
                        found = args[i + 1];
                        i++;
                    }
                    continue;
                }

                // The inline form is matched by prefix, so "--backend-url=" with nothing after it
                // sets found to an empty string.
                const string inlinePrefix = CommandLineFlag + "=";
                if (arg.StartsWith(inlinePrefix, StringComparison.Ordinal))
                {
                    found = arg.Substring(inlinePrefix.Length);
                }
            }
            // Empty or whitespace values from either form come back as null, the same as an absent
            // flag.
            return string.IsNullOrWhiteSpace(found) ? null : found;
        }
    }
}
