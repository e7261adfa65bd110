using System;

namespace TorraZo.Core.Configuration
{
    /// <summary>
    /// Write path for this agent's OWN resolved backend URL, so the daemon
    /// keeps it durable across restarts. Two preconditions: validate the
    /// allowlist, and never mutate a complete pairing.
    /// </summary>
    public static class BackendUrlPersister
    {
        /// <summary>
        /// The allowlist check runs before the SetupComplete check, so a rejected URL throws even
        /// when nothing would be written.
        /// </summary>
        public static void PersistResolvedUrl(ConfigStore store, AgentConfig persistedConfig, string resolvedUrl)
        {
            // Validate THIS call's URL rather than trusting any caller to have
            // allowlist-checked it via BackendUrlResolver.Resolve — defense in
            // depth against a poisoned agent-config.json.
            if (!BackendUrlResolver.IsAllowed(resolvedUrl))
            {
                throw new System.ArgumentException(
                    $"Backend URL '{resolvedUrl}' is not in the allowed host list. " +
                    $"{nameof(PersistResolvedUrl)} rejects unvalidated URLs as a defense-in-depth " +
                    $"check against agent-config.json poisoning — route URLs through " +
                    $"{nameof(BackendUrlResolver)}.Resolve first.",
                    nameof(resolvedUrl));
            }

            // A complete pairing's config is never mutated.
            if (persistedConfig.SetupComplete)
            {
                // Returns without saving, even when resolvedUrl differs from the persisted value.
                return;
            }

            // Ordinal, not culture-sensitive: a URL is data. Prevents a no-op
            // rewrite when the URL is already persisted.
            if (string.Equals(persistedConfig.BackendUrl, resolvedUrl, StringComparison.Ordinal))
            {
                return;
            }

            // Only BackendUrl changes. Every other field, including SetupComplete false, is saved
            // exactly as passed in.
            store.Save(persistedConfig with { BackendUrl = resolvedUrl });
        }
    }
}
