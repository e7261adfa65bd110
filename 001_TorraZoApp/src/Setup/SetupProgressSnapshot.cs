/*
 * Persisted checkpoint of setup; when a stored file lacks the init-only extras, they stay null or
 * false.
 */
namespace TorraZo.App.Setup;

public sealed record SetupProgressSnapshot(
    SetupScreenId LastScreenCompleted,
    string? Email,
    string? AdapterMac,
    DateTimeOffset Timestamp)
{
    public string? AdapterName { get; init; }
    public string? AdapterAlias { get; init; }
    public bool ShowAdapterConfirmationBanner { get; init; }
    public string? AccountName { get; init; }
}
