namespace TorraZo.App.Diagnostic;

/// <summary>
/// Where the collector reads the agent log and its rotated segments, where it writes the zip,
/// and the version texts for the manifest and upload headers.
/// </summary>
internal sealed record DiagnosticsCollectorOptions(
    string AgentLogPath,
    string OutputDirectory,
    string AgentVersion,
    string? OsDescription);
