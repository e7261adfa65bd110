using System;
using TorraZo.Core.Network;

namespace TorraZo.Core.Configuration
{
    /// <summary>
    /// One-time backfill from the legacy MAC persistence key onto the stable
    /// per-instance id introduced for survivable adapter selection.
    ///
    /// Rationale
    /// ---------
    /// Older versions persisted only <c>SelectedAdapterMac</c>. A MAC alone
    /// cannot tell the saved adapter apart from an unrelated one with the
    /// same MAC, so resolution by MAC has to follow its safe fallback.
    ///
    /// <see cref="AgentConfig.SelectedAdapterId"/> is the stable per-instance
    /// id; the MAC remains a one-time upgrade key so an upgrading user does
    /// not have to manually repoint at their device.
    ///
    /// Semantics
    /// ---------
    /// Pure transform, no I/O:
    ///   - id already set to a non-whitespace value → unchanged, Changed=false.
    ///   - MAC unset or whitespace → unchanged, Changed=false.
    ///   - exactly one adapter with a case-insensitive matching MAC carries a
    ///     non-whitespace StableId → SelectedAdapterId is set to that id,
    ///     SelectedAdapterMac is preserved for legacy/downgrade support.
    ///   - otherwise → unchanged, Changed=false. That includes: no match,
    ///     a match whose StableId is empty (there is nothing to write onto
    ///     the new key), more than one match (MAC collision, ambiguous —
    ///     refuse to silently pick a wrong device).
    ///
    /// Returns a new <see cref="AgentConfig"/> instance — never mutates the
    /// input. Callers decide whether to persist; the function is safe to
    /// invoke on every daemon startup because of the Changed=false short-circuits.
    /// </summary>
    public static class AdapterIdentityBackfill
    {
        /// <summary>
        /// Changed tells the caller whether Config needs saving. When it is false, Config is the
        /// same instance that was passed in.
        /// </summary>
        public readonly record struct BackfillResult(AgentConfig Config, bool Changed);

        public static BackfillResult Backfill(
            AgentConfig config,
            System.Collections.Generic.IEnumerable<NetworkAdapter>? adapters)
        {
            // An id that is already set always wins and the MAC is never consulted again, so
            // repeated startup calls change nothing.
            if (!string.IsNullOrWhiteSpace(config.SelectedAdapterId))
            {
                return new BackfillResult(config, Changed: false);
            }
            if (string.IsNullOrWhiteSpace(config.SelectedAdapterMac))
            {
                return new BackfillResult(config, Changed: false);
            }
            // With no adapter list there is nothing to match, so the config is returned as is.
            if (adapters is null)
            {
                return new BackfillResult(config, Changed: false);
            }

            // Count distinct matches with a short-circuit above 1. A MAC
            // collision (two adapters with the same MAC) would otherwise
            // silently pick the wrong device.
            NetworkAdapter? matched = null;
            int matchCount = 0;
            foreach (var adapter in adapters)
            {
                if (!string.Equals(
                        adapter.MacAddress,
                        config.SelectedAdapterMac,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                matched = adapter;
                matchCount++;
                // Counting stops at 2, because two matches already prove ambiguity. For example,
                // two adapters whose MAC equals the saved one ignoring case leave the config
                // unchanged.
                if (matchCount > 1)
                {
                    break;
                }
            }

            // matched may hold the second match here. The count check is what rules it out, and an
            // empty StableId gives nothing to write.
            if (matched is null || matchCount > 1 || string.IsNullOrWhiteSpace(matched.StableId))
            {
                return new BackfillResult(config, Changed: false);
            }

            // The with-copy changes only SelectedAdapterId. SelectedAdapterMac is kept as written,
            // so the legacy key still resolves.
            return new BackfillResult(
                config with { SelectedAdapterId = matched.StableId },
                Changed: true);
        }
    }
}
