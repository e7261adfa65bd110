namespace TorraZo.Core.Network;

/// <summary>Every Wake-on-LAN broadcast destination failed for one emit.</summary>
public sealed class WolEmitFailedException(string message, Exception? inner) : Exception(message, inner);
