using System;
using System.Collections.Generic;

namespace TorraZo.Core.Diagnostics
{
    /// <summary>
    /// Decides whether rendering must use the software rasterizer (WARP)
    /// instead of the system GPU. Pure: takes a snapshot of the render tier
    /// and the display adapters and returns a verdict, with no Direct3D or
    /// Windows API calls of its own, so it is unit-testable on any host.
    ///
    /// Either bad signal forces software rendering:
    /// - RenderTier 0 or lower: the device cannot run the hardware rendering
    ///   pipeline.
    /// - an adapter enumerated under the ROOT PnP enumerator: a non-WDDM
    ///   display (indirect display driver / software adapter) owns the output.
    /// </summary>
    public static class RenderModeDecider
    {
        /// <summary>
        /// Device-instance prefix of adapters created by the ROOT PnP
        /// enumerator (e.g. "ROOT\DISPLAY\0000"), i.e. a display that is not
        /// backed by a WDDM hardware device.
        /// </summary>
        private const string NonWddmDeviceIdPrefix = @"ROOT\DISPLAY";

        /// <summary>
        /// Throws on a null environment. A null adapter list is accepted and counts as having no
        /// non-WDDM adapter.
        /// </summary>
        public static RenderModeDecision Decide(RenderEnvironment environment)
        {
            ArgumentNullException.ThrowIfNull(environment);

            var signals = RenderBadSignal.None;
            // Negative tiers are treated like tier 0, so any value at or below zero forces
            // software rendering.
            if (environment.RenderTier <= 0)
            {
                signals |= RenderBadSignal.Tier0;
            }

            if (HasNonWddmAdapter(environment.Adapters))
            {
                // Signals are OR-ed together, so one decision can carry both Tier0 and
                // NonWddmTopology.
                signals |= RenderBadSignal.NonWddmTopology;
            }

            // ForceSoftware is true exactly when at least one signal was set. The tier is passed
            // through unchanged.
            return new RenderModeDecision(
                ForceSoftware: signals != RenderBadSignal.None,
                Signals: signals,
                RenderTier: environment.RenderTier);
        }

        private static bool HasNonWddmAdapter(IReadOnlyList<DisplayAdapter>? adapters)
        {
            if (adapters is null)
            {
                return false;
            }
            foreach (var adapter in adapters)
            {
                // Null adapters and null or blank ids are skipped, never counted as non-WDDM.
                var id = adapter?.PnpDeviceId;
                // PnPDeviceID uses backslashes, but normalize defensively —
                // a "/" variant must not slip through as a real display.
                if (!string.IsNullOrWhiteSpace(id) &&
                    id.Replace('/', '\\').StartsWith(
                        NonWddmDeviceIdPrefix,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // The first match decides. For example, "root/display/0001" normalizes to
                    // "root\display\0001" and matches case-insensitively.
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Verdict of <see cref="RenderModeDecider.Decide"/>: whether software
    /// rendering is forced, which bad signals were seen, and the render tier
    /// the decision was based on.
    /// </summary>
    public sealed record RenderModeDecision(
        bool ForceSoftware,
        RenderBadSignal Signals,
        int RenderTier);
}
