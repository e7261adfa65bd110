using TorraZo.Core.Diagnostics;

namespace TorraZo.App.Host;

/// <summary>
/// What the startup render probe saw and decided, kept so the decision can be logged again once the main log exists.
/// </summary>
internal sealed record RenderProbeResult(RenderModeDecision Decision, RenderEnvironment Environment);
