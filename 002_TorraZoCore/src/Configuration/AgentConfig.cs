namespace TorraZo.Core.Configuration
{
    /// <summary>
    /// Positional record, so equality and with-copies cover every field. New optional parameters
    /// must go after the existing ones, with defaults, so positional constructions such as Default
    /// keep compiling. Default sets only the first five values: AutoUpdateEnabled is true,
    /// UserPinned and RelayEnabled are false, and every nullable field is null.
    /// </summary>
    public sealed record AgentConfig(
        string BackendUrl,
        string? DeviceId,
        string? DeviceName,
        string? SelectedAdapterMac,
        bool SetupComplete,
        int? DesiredAdapterVersion = null,
        bool AutoUpdateEnabled = true,
        string? MaxAutoUpdateVersion = null,
        // BCP-47 locale ("en", "nl", "fr-BE") or null to leave the agent's
        // UI in whatever the OS default happens to be.
        string? PreferredLanguage = null,
        // Survivable adapter identity. When non-null, the daemon resolves
        // SelectedAdapterId FIRST and only falls back to SelectedAdapterMac
        // — the legacy key kept to upgrade older configs in place.
        // null means the resolver picks automatically.
        string? SelectedAdapterId = null,
        // True ONLY when the person themselves chose an adapter on the setup
        // page. A person's pick is load-bearing — the resolver never moves
        // off it — while an automatic pick is the daemon's own preference,
        // free to upgrade the moment something better appears and to
        // re-evaluate as the network changes. False on older configs, which
        // the resolver reads as its own earlier automatic choice.
        bool UserPinned = false,
        // Who this device is linked to — display only, persisted so
        // Settings can show it without a network round trip. Null on every
        // unlinked daemon. Never an authorization signal (the server
        // still decides).
        string? AccountEmail = null,
        // Remote-wake relay opt-in. False by default; the daemon only
        // contacts the service's advertised relay origin when this is true
        // AND an account session exists. Persisted so the toggle survives
        // without a session; meaningless until an account sign-in succeeds.
        bool RelayEnabled = false,
        // Display name of the linked account — display only, like AccountEmail.
        string? AccountName = null)
    {
        // Compiled production backend; no device linked yet.
        public static readonly AgentConfig Default = new("https://api.service-host.example", null, null, null, false);
    }
}
