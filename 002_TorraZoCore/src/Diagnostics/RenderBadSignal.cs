namespace TorraZo.Core.Diagnostics;

/// <summary>Bit-flag render-bad-signal enumeration; empty value means "present and healthy" — default(RenderBadSignal) is the healthy lower bound, not an absent sentinel.</summary>
[Flags]
public enum RenderBadSignal
{
    /// <summary>
    /// None means healthy, not unknown. Flags combine, e.g. Tier0 | NonWddmTopology = 3.
    /// </summary>
    None = 0,

    /// <summary>No tier-0 minimal-display class was present, or one was present and detached from the desktop.</summary>
    Tier0 = 1 << 0,

    /// <summary>The observed display topology was not all-WDDM (platform probe failed, link read back unknown, or clone topology observed).</summary>
    NonWddmTopology = 1 << 1,
}
