namespace TorraZo.Core.Configuration;

/// <summary>
/// Resolved backend base URL plus where it came from. Consumers (CLI/TUI, CI-headless) should
/// consume <see cref="Url"/> rather than re-resolve; <see cref="Source"/> supports activation-path refusal
/// of compiled-prod defaults without conflating "disk missing" with "env chose prod".
/// </summary>
public readonly record struct BackendUrlResolution(string Url, BackendUrlSource Source);
