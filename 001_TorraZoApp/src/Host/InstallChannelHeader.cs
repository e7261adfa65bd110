namespace TorraZo.App.Host;

/// <summary>
/// The X-Install-Channel value: how this copy was installed, "msix" for the packaged build, "msi" for the
/// unpackaged one that updates itself.
/// </summary>
internal static class InstallChannelHeader
{
    public const string Packaged = "msix";
    public const string Unpackaged = "msi";

    public static string Resolve(bool isPackaged) => isPackaged ? Packaged : Unpackaged;
}
