namespace TorraZo.Core.Runtime.Events;

/// <summary>Wire-decided discriminator for the two <c>type:"billing"</c> payload shapes.</summary>
public enum BillingPushKind
{
    /// <summary>
    /// Suspended is the default (0) value, so an unset kind reads as Suspended.
    /// </summary>
    Suspended,

    Refresh,
}
