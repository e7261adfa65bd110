using TorraZo.App.Diagnostic;
using TorraZo.Core.Network;

namespace TorraZo.Tests.Diagnostic;

public sealed class AdapterDiagnosticTests
{
    [Theory]
    [InlineData(new[] { "--diagnose-adapters" }, true, null)]
    [InlineData(new[] { "--minimized", "--Diagnose-Adapters", "C:\\ci\\nics.txt" }, true, "C:\\ci\\nics.txt")]
    [InlineData(new[] { "--diagnose-adapters", "--minimized" }, true, null)]
    [InlineData(new[] { "--diagnose-i18n", "out.txt" }, false, null)]
    public void TryParse_finds_the_switch_and_its_optional_path(string[] args, bool expected, string? expectedPath)
    {
        Assert.Equal(expected, DiagnoseAdaptersCommandLine.TryParse(args, out var path));
        Assert.Equal(expectedPath, path);
    }

    [Fact]
    public void Run_writes_each_adapter_the_enumerator_sees()
    {
        var writer = new StringWriter();

        AdapterDiagnostic.Run(new Adapters(), writer);

        var lines = writer.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(
            [
                "adapters: 2",
                "name=\"Intel Ethernet\" mac=AA-BB-CC-DD-EE-01 kind=Ethernet up=True wake_capable=True",
                "name=\"Wi-Fi\" mac=AA-BB-CC-DD-EE-02 kind=WiFi up=False wake_capable=False",
            ],
            lines);
    }

    private sealed class Adapters : INetworkAdapterEnumerator
    {
        public IReadOnlyList<NetworkAdapter> Enumerate() =>
        [
            new("Intel Ethernet", "AA-BB-CC-DD-EE-01", IsUp: true, IsWakeCapable: true, AdapterKind.Ethernet),
            new("Wi-Fi", "AA-BB-CC-DD-EE-02", IsUp: false, IsWakeCapable: false, AdapterKind.WiFi),
        ];
    }
}
