namespace TorraZo.Core.Configuration;

/// <summary>
/// Activation-path checks on where the backend URL came from: the compiled production default is
/// refused for activation, and a missing config file on that default is worth a warning.
/// </summary>
public static class BackendUrlActivationGuard
{
    /// <summary>
    /// Returns a refusal message only when the URL came from the compiled default, otherwise null.
    /// pathName names the calling mode in the message.
    /// </summary>
    public static string? RejectCompiledDefault(BackendUrlSource source, string pathName = "--ci-headless")
    {
        if (source != BackendUrlSource.CompiledDefault)
        {
            return null;
        }

        return pathName + " requires an explicit backend URL via --backend-url or WOV_BACKEND_URL. Omitting both defaults to production, which is refused for the activation path (#3123).";
    }

    public static bool ShouldWarnConfigAbsentProdDefault(BackendUrlSource source, bool configFileExists) =>
        source == BackendUrlSource.CompiledDefault && !configFileExists;

    /// <summary>
    /// A disk value counts only when the file exists. Otherwise Load's defaults would be reported
    /// as a persisted URL.
    /// </summary>
    public static string? EffectivePersistedBackendUrl(bool configFileExists, string? loadedBackendUrl)
    {
        if (!configFileExists)
        {
            return null;
        }

        return loadedBackendUrl;
    }
}
