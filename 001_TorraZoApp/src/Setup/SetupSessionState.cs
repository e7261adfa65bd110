/*
 * Mutable in-memory state shared across setup screens, including SessionToken and DeviceId, which
 * SetupProgressSnapshot has no fields for.
 */
namespace TorraZo.App.Setup;

internal sealed class SetupSessionState
{
    public string? Email { get; set; }

    public string? AccountName { get; set; }

    public string? SessionToken { get; set; }

    public string? SelectedAdapterMac { get; set; }

    public string? DeviceId { get; set; }

    public string? SelectedAdapterName { get; set; }

    public string? SelectedAdapterAlias { get; set; }

    public bool ShowAdapterConfirmationBanner { get; set; }

    /// <summary>
    /// Resets every property to its default, including the banner flag, so a restarted setup begins
    /// with nothing carried over.
    /// </summary>
    public void Clear()
    {
        Email = null;
        AccountName = null;
        SessionToken = null;
        SelectedAdapterMac = null;
        DeviceId = null;
        SelectedAdapterName = null;
        SelectedAdapterAlias = null;
        ShowAdapterConfirmationBanner = false;
    }
}
