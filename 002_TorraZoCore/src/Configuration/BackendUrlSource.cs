namespace TorraZo.Core.Configuration;

/// <summary>Which input won configured-backend-URL precedence resolution.</summary>
public enum BackendUrlSource
{
    /// <summary>Value supplied via CLI switch (highest precedence).</summary>
    Cli,

    /// <summary>Value supplied via environment variable.</summary>
    Env,

    /// <summary>Value from the per-user config file.</summary>
    Persisted,

    /// <summary>Compiled-in algorithmic default.</summary>
    CompiledDefault,
}
