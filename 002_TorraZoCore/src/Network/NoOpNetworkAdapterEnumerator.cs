namespace TorraZo.Core.Network;

/// <summary>
/// <see cref="INetworkAdapterEnumerator"/> that reports no adapters. Used by harnesses/tests that do not exercise
/// the relay-wake correlator, and as the default when no platform enumerator is wired.
/// </summary>
public sealed class NoOpNetworkAdapterEnumerator : INetworkAdapterEnumerator
{
    /// <summary>
    /// One shared zero-length array serves every call, so Enumerate never allocates and never
    /// returns null.
    /// </summary>
    private static readonly IReadOnlyList<NetworkAdapter> Empty = Array.Empty<NetworkAdapter>();

    /// <inheritdoc />
    public IReadOnlyList<NetworkAdapter> Enumerate() => Empty;
}
