/*
 * Tests the two diagnose command-line parsers and the adapter diagnostic's text output. The theory
 * runs both parsers over the same arguments and concatenates what each finds, so one expected
 * string shows which switch matched and with what path. The fact feeds two fake adapters into
 * AdapterDiagnostic.Run and compares the written lines exactly.
 */
using TorraZo.App.Diagnostic;
using TorraZo.Core.Network;
using TorraZo.Tests.Fakes;

namespace TorraZo.Tests.Diagnostic;

public sealed class AdapterDiagnosticTests
{
    /// <summary>Both --diagnose-* switches go through one parser; each finds only its own switch.</summary>
    [Theory]
    [InlineData(new[] { "--minimized", "--Diagnose-Adapters", "C:\\ci\\nics.txt" }, "adapters:C:\\ci\\nics.txt")]
    [InlineData(new[] { "--diagnose-i18n" }, "i18n:")]
    [InlineData(new[] { "--diagnose-i18n", "--locale", "de" }, "i18n:")]
    [InlineData(new[] { "--minimized" }, "")]
    public void Each_diagnose_switch_is_found_with_its_optional_path(string[] args, string expected)
    {
        // Row one expects the mixed-case switch to be found with the following argument as its
        // path. Row three expects the argument after the i18n switch, itself a switch, not to be
        // returned as a path.
        var found = new List<string>();
        if (DiagnoseAdaptersCommandLine.TryParse(args, out var adaptersPath)) found.Add("adapters:" + adaptersPath);
        if (DiagnoseI18nCommandLine.TryParse(args, out var i18nPath)) found.Add("i18n:" + i18nPath);
        Assert.Equal(expected, string.Concat(found));
    }

    [Fact]
    public void Run_writes_each_adapter_the_enumerator_sees()
    {
        var writer = new StringWriter();

        AdapterDiagnostic.Run(
            new FakeAdapters(
                new("Intel Ethernet", "AA-BB-CC-DD-EE-01", IsUp: true, IsWakeCapable: true, AdapterKind.Ethernet),
                new("Wi-Fi", "AA-BB-CC-DD-EE-02", IsUp: false, IsWakeCapable: false, AdapterKind.WiFi)),
            writer);

        // Splitting on the platform newline and dropping empty entries ignores any trailing line
        // break.
        var lines = writer.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        // The expected output is a count line, then one line per adapter in enumeration order.
        // Each adapter line quotes the name and prints booleans with .NET's True/False casing.
        Assert.Equal(
            [
                "adapters: 2",
                "name=\"Intel Ethernet\" mac=AA-BB-CC-DD-EE-01 kind=Ethernet up=True wake_capable=True",
                "name=\"Wi-Fi\" mac=AA-BB-CC-DD-EE-02 kind=WiFi up=False wake_capable=False",
            ],
            lines);
    }
}
