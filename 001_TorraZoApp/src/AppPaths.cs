/*
 * Builds every per-user file path from one TorraZo folder under roaming application data,
 * recomputing each path on every read.
 */
using System;
using System.IO;

namespace TorraZo.App;

internal static class AppPaths
{
    /// <summary>
    /// Nothing here creates this folder; whatever writes these files must ensure it exists.
    /// </summary>
    public static string AppDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TorraZo");

    public static string ConfigPath => Path.Combine(AppDirectory, "agent-config.json");

    public static string SetupProgressPath => Path.Combine(AppDirectory, "setup.json");

    public static string AgentLogPath => Path.Combine(AppDirectory, "agent.log");

    public static string RelayReplayCachePath => Path.Combine(AppDirectory, "relay-replay-cache.json");
}
