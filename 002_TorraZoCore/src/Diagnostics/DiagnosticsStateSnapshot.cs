/*
 * Immutable record of device, adapter, setup and connection values for diagnostics.
 */
namespace TorraZo.Core.Diagnostics;

public sealed record DiagnosticsStateSnapshot(
    string DeviceId,
    string? SelectedAdapterMac,
    int? DesiredAdapterVersion,
    bool SetupComplete,
    string ConnectionState,
    string BackendUrl);
