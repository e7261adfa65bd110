/*
 * Checks how UI-test command-line arguments are read: scenario, screenshot output path, locale and
 * scale.
 */
using TorraZo.App.UiTesting;

namespace TorraZo.Tests.UiTesting;

public sealed class UiTestScreenshotTests
{
    /// <summary>The scenario and the out path are read by one value parser.</summary>
    [Theory]
    [InlineData("settings-paused", null, "--minimized", "--UI-TEST-SCENARIO", "settings-paused", "--ui-test-scenario", "render-error")]
    [InlineData(null, "a.png", "--screenshot-out", "a.png", "--ui-test-scenario")]
    [InlineData("settings", null, "--ui-test-scenario", "settings", "--screenshot-out")]
    public void Scenario_and_out_path_are_the_value_after_the_first_flag(string? scenario, string? outPath, params string[] args)
    {
        // Flags match regardless of case, and only the first occurrence counts, so the later
        // render-error scenario is ignored. A flag at the end with no value after it yields no
        // value.
        Assert.Equal(scenario is not null, UiTestWindowFactory.TryParseScenario(args, out var parsedScenario));
        Assert.Equal(outPath is not null, UiTestScreenshot.TryParseOutPath(args, out var parsedPath));
        Assert.Equal((scenario, outPath), (parsedScenario, parsedPath));
    }

    /// <summary>
    /// PT-br comes back as pt-BR. An unsupported tag, or a trailing flag with no value, returns
    /// false and a null tag.
    /// </summary>
    [Theory]
    [InlineData("pt-BR", "--locale", "PT-br")]
    [InlineData(null, "--locale", "xx")]
    [InlineData(null, "--ui-test-scenario", "settings", "--locale")]
    public void Locale_is_a_supported_tag_in_its_canonical_casing(string? expected, params string[] args)
    {
        Assert.Equal(expected is not null, UiTestScreenshot.TryParseLocale(args, out var tag));
        Assert.Equal(expected, tag);
    }

    /// <summary>
    /// Parsing uses the invariant culture, so 1,5 is rejected. Rejected input, zero, infinity and a
    /// missing value all fall back to 1.0.
    /// </summary>
    [Theory]
    [InlineData(1.5, "--scale", "1.5")]
    [InlineData(1.0, "--scale", "1,5")]
    [InlineData(1.0, "--scale", "0")]
    [InlineData(1.0, "--scale", "Infinity")]
    [InlineData(1.0, "--scale")]
    public void Scale_is_a_positive_invariant_number_else_one(double expected, params string[] args) =>
        Assert.Equal(expected, UiTestScreenshot.ParseScale(args));
}
