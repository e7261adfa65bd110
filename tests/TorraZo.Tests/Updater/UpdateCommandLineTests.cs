/*
 * Checks that the check-update-now switch is found at any position and in any case, and that a
 * shorter prefix does not match.
 */
using TorraZo.App.Updater;

namespace TorraZo.Tests.Updater;

public sealed class UpdateCommandLineTests
{
    [Theory]
    [InlineData(true, "--check-update-now")]
    [InlineData(true, "--minimized", "--CHECK-UPDATE-NOW")]
    [InlineData(false, "--check-update")]
    public void Check_update_now_switch_is_found_anywhere_in_any_case(bool expected, params string[] args) =>
        Assert.Equal(expected, UpdateCommandLine.TryParseCheckUpdateNow(args));
}
