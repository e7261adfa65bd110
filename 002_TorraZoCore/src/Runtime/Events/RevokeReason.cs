namespace TorraZo.Core.Runtime.Events;

/// <summary>Presenter-neutral reason tag carried by <see cref="AuthRevokedEvent"/> to keep sign-out copy in the presenter.</summary>
public enum RevokeReason
{
    /// <summary>
    /// SessionExpired is the default (0) value; the presenter maps each reason to user-facing copy.
    /// </summary>
    SessionExpired,

    DeviceRemoved,

    AccountDeleted,
}
