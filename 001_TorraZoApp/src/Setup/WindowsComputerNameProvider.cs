/*
 * Supplies the machine name reported by the .NET runtime.
 */
using System;

namespace TorraZo.App.Setup;

internal sealed class WindowsComputerNameProvider : IComputerNameProvider
{
    public string GetComputerName()
    {
        return Environment.MachineName;
    }
}
