namespace TorraZo.Core.Configuration;

/// <summary>
/// Stable wire names for observation/diagnostic evidence. Keep these aligned with
/// <see cref="BackendUrlSource"/> so CLI/TUI consumers and source-matrix tests do not invent
/// incompatible provenance labels.
/// </summary>
public static class BackendUrlSourceWire
{
    /// <summary>
    /// These labels are compared by consumers, so renaming one breaks them. Unlisted enum values
    /// map to "unknown" rather than throwing.
    /// </summary>
    public static string Name(BackendUrlSource source) =>
        source switch
        {
            BackendUrlSource.Cli => "cli",
            BackendUrlSource.Env => "env",
            BackendUrlSource.Persisted => "persisted",
            BackendUrlSource.CompiledDefault => "compiled_default",
            _ => "unknown"
        };
}
