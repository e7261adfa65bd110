using TorraZo.App.UiTesting;

namespace TorraZo.Tests.UiTesting;

public sealed class UiTestScreenshotTests
{
    [Theory]
    [InlineData("settings-paused", "--minimized", "--UI-TEST-SCENARIO", "settings-paused", "--ui-test-scenario", "render-error")]
    [InlineData(null, "--screenshot-out", "a.png", "--ui-test-scenario")]
    [InlineData(null)]
    public void Scenario_is_the_value_after_its_first_flag(string? expected, params string[] args)
    {
        Assert.Equal(expected is not null, UiTestWindowFactory.TryParseScenario(args, out var scenario));
        Assert.Equal(expected, scenario);
    }

    [Theory]
    [InlineData("shots/16-settings.png", "--ui-test-scenario", "settings", "--SCREENSHOT-OUT", "shots/16-settings.png")]
    [InlineData(null, "--ui-test-scenario", "settings", "--screenshot-out")]
    [InlineData(null, "--ui-test-scenario", "settings")]
    public void Out_path_is_the_value_after_the_flag(string? expected, params string[] args)
    {
        Assert.Equal(expected is not null, UiTestScreenshot.TryParseOutPath(args, out var path));
        Assert.Equal(expected, path);
    }

    [Theory]
    [InlineData("pt-BR", "--locale", "PT-br")]
    [InlineData(null, "--locale", "xx")]
    [InlineData(null, "--ui-test-scenario", "settings", "--locale")]
    public void Locale_is_a_supported_tag_in_its_canonical_casing(string? expected, params string[] args)
    {
        Assert.Equal(expected is not null, UiTestScreenshot.TryParseLocale(args, out var tag));
        Assert.Equal(expected, tag);
    }

    [Theory]
    [InlineData(1.5, "--scale", "1.5")]
    [InlineData(1.0, "--scale", "1,5")]
    [InlineData(1.0, "--scale", "0")]
    [InlineData(1.0, "--scale", "Infinity")]
    [InlineData(1.0, "--scale")]
    public void Scale_is_a_positive_invariant_number_else_one(double expected, params string[] args) =>
        Assert.Equal(expected, UiTestScreenshot.ParseScale(args));
}
