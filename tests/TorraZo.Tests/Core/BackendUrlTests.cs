/*
 * Pins how BackendUrlResolver picks a backend URL: a command-line value beats the environment,
 * which beats the persisted value, which beats the compiled default. A disallowed persisted value
 * is passed over, but a disallowed command-line or environment value throws. It also checks how
 * the flag is read from the arguments and that activation is refused only on the compiled default.
 */
using TorraZo.Core.Configuration;

namespace TorraZo.Tests.Core;

public sealed class BackendUrlTests
{
    private const string Prod = "https://api.service-host.example";
    private const string Staging = "https://api.staging.service-host.example";
    private const string Preview = "https://api-pr-7.staging.service-host.example";

    [Theory]
    [InlineData(Staging, Preview, Prod, Staging, BackendUrlSource.Cli)]
    [InlineData(" ", Preview, Staging, Preview, BackendUrlSource.Env)]
    [InlineData(null, null, Staging, Staging, BackendUrlSource.Persisted)]
    [InlineData(null, null, "https://evil.example", Prod, BackendUrlSource.CompiledDefault)]
    [InlineData(null, "", null, Prod, BackendUrlSource.CompiledDefault)]
    public void Cli_wins_over_env_over_persisted_over_compiled_default(string? cli, string? env, string? persisted, string url, BackendUrlSource source) =>
        Assert.Equal(new BackendUrlResolution(url, source), BackendUrlResolver.ResolveDetailed(cli, env, persisted));

    [Theory]
    [InlineData("http://api.service-host.example", null)]
    [InlineData("https://api.service-host.example.evil.example", null)]
    [InlineData(null, "http://127.0.0.1:5080")]
    public void A_disallowed_cli_or_env_override_is_refused_rather_than_skipped(string? cli, string? env) =>
        Assert.Throws<ArgumentException>(() => BackendUrlResolver.ResolveDetailed(cli, env, Staging));

    [Fact]
    public void The_last_backend_url_flag_wins_in_either_form()
    {
        // The later --backend-url=Preview replaces Staging, and the trailing --backend-url is
        // followed only by --ci-headless, so it takes no value and Preview stands.
        Assert.Equal(Preview, BackendUrlResolver.ExtractCommandLineOverride(new[] { "--backend-url", Staging, $"--backend-url={Preview}", "--backend-url", "--ci-headless" }));
        // An empty value in the = form gives no override at all.
        Assert.Null(BackendUrlResolver.ExtractCommandLineOverride(new[] { "--backend-url=" }));
    }

    [Fact]
    public void Activation_refuses_only_the_compiled_default()
    {
        // Only the CompiledDefault source yields a message, and it points the user to
        // --ci-headless.
        Assert.Contains("--ci-headless", BackendUrlActivationGuard.RejectCompiledDefault(BackendUrlSource.CompiledDefault));
        Assert.All(new[] { BackendUrlSource.Cli, BackendUrlSource.Env, BackendUrlSource.Persisted },
            s => Assert.Null(BackendUrlActivationGuard.RejectCompiledDefault(s)));
    }
}
