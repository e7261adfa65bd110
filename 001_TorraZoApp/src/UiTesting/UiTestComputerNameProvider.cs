/*
 * Returns the computer name given at construction on every call, giving UI tests a fixed device
 * name.
 */
using TorraZo.App.Setup;

namespace TorraZo.App.UiTesting;

internal sealed class UiTestComputerNameProvider : IComputerNameProvider
{
    private readonly string _computerName;

    public UiTestComputerNameProvider(string computerName)
    {
        _computerName = computerName;
    }

    public string GetComputerName() => _computerName;
}
