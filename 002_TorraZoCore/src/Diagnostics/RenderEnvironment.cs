namespace TorraZo.Core.Diagnostics;

/// <summary>
/// Snapshot of the desktop UI stack's render tier and display adapters,
/// supplied by the host for the diagnostics export.
/// </summary>
public sealed record RenderEnvironment(
    int RenderTier,
    IReadOnlyList<DisplayAdapter> Adapters);

/// <summary>
/// Both strings are carried as the host supplies them; this record applies no checks.
/// </summary>
public sealed record DisplayAdapter(string Name, string PnpDeviceId);
