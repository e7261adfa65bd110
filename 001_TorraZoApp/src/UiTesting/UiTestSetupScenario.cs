/*
 * Builds ready-made setup-window test cases from canned inputs: each record value holds a
 * suggested email, computer name, adapter list, activation and registration callbacks, diagnostic
 * results, an optional resume snapshot and optional seeded credentials. CreateWindow turns one
 * value into a SetupWindow by wrapping those inputs in UiTest-prefixed services and passing them,
 * with one shared clock and config store, to SetupWindowFactory. Only the RealAdapters case swaps
 * in the Windows adapter enumerator, so every other case sees exactly the adapters it lists.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorraZo.App.Setup;
using TorraZo.App.Platform.Windows;
using TorraZo.Core.Api;
using TorraZo.Core.Configuration;
using TorraZo.Core.Network;

namespace TorraZo.App.UiTesting;

/// <summary>
/// The trailing parameters are optional: with no ResumeSnapshot or SeedCredentials, the progress
/// and credential stores receive null. When UseRealAdapters is true, Adapters is never read. The
/// callbacks are shared by every window created from the same value.
/// </summary>
internal sealed record UiTestSetupScenario(
    string? SuggestedEmail,
    string? ComputerName,
    IReadOnlyList<NetworkAdapter> Adapters,
    Func<string, string, CancellationToken, Task<ActivateResponse>> OnActivateAsync,
    Func<string, string, string, CancellationToken, Task<RegisterDeviceResponse>> OnRegisterDeviceAsync,
    IReadOnlyList<DiagnosticCheckResult> InitialChecks,
    IReadOnlyDictionary<DiagnosticCheckId, IReadOnlyList<DiagnosticCheckResult>> FixResults,
    SetupProgressSnapshot? ResumeSnapshot = null,
    IReadOnlyDictionary<string, string>? SeedCredentials = null,
    bool UseRealAdapters = false)
{
    /// <summary>
    /// Each call builds new clock, config, progress and credential objects, so two windows from one
    /// scenario do not share stores. The scenario's lists, dictionaries and callbacks are reused as
    /// they are.
    /// </summary>
    public SetupWindow CreateWindow()
    {
        // A fixed instant keeps time-based output the same across runs. CreateRegisterResponse
        // stamps CreatedAt with the same instant, so a registered device never looks older or
        // newer than the clock.
        var clock = new UiTestClock(DateTimeOffset.Parse("2026-04-23T01:00:00Z"));
        // The same clock instance goes to the config store and to the factory, so both read one
        // time source.
        var configStore = new ConfigStore(@"ui-test-config.json", clock, new UiTestFileSystem());
        // The progress store starts from ResumeSnapshot, which decides the screen the window opens
        // on. When it is null, no saved progress is passed in.
        var progressStore = new UiTestSetupProgressStore(ResumeSnapshot);
        var credentialStore = new UiTestCredentialStore(SeedCredentials);
        // The cast gives both branches of the conditional a common interface type, which the
        // language needs for the expression to compile.
        var nicEnumerator = UseRealAdapters
            ? (TorraZo.Core.Network.INetworkAdapterEnumerator)new NicEnumeratorWindows()
            : new UiTestNetworkAdapterEnumerator(Adapters);

        // The backend URL comes from calling Load on the same config store passed to the factory,
        // so it matches what the factory reads. The locale falls back to "en" only when
        // RequestedLocaleTag is null.
        var factory = new SetupWindowFactory(
            new UiTestSetupApiClient(OnActivateAsync, OnRegisterDeviceAsync),
            credentialStore,
            nicEnumerator,
            new UiTestDiagnosticService(InitialChecks, FixResults),
            configStore,
            progressStore,
            new UiTestEmailPrefillProvider(SuggestedEmail),
            new UiTestComputerNameProvider(ComputerName),
            clock,
            new UiTestNullLogger(),
            configStore.Load().BackendUrl,
            UiTestScreenshot.RequestedLocaleTag ?? "en");

        // Nothing here shows the window. The caller gets the factory's result and decides what to
        // do with it.
        return factory.Create();
    }

    /// <summary>
    /// Two wake-capable, up Ethernet adapters give the adapter step more than one choice.
    /// Activation echoes the entered email back with a session token, and registration echoes the
    /// chosen name and MAC. Both checks are Healthy with CanFix false, and the fix table is empty.
    /// No snapshot or credentials are passed.
    /// </summary>
    public static UiTestSetupScenario HappyPath { get; } = new(
        SuggestedEmail: "hello@mail.example",
        ComputerName: "DESKTOP-DEMO",
        Adapters:
        [
            new NetworkAdapter(
                Name: "Ethernet 1",
                MacAddress: "AA:BB:CC:DD:EE:01",
                IsUp: true,
                IsPhysicalUp: true,
                IsWakeCapable: true,
                Kind: AdapterKind.Ethernet),
            new NetworkAdapter(
                Name: "Ethernet 2",
                MacAddress: "AA:BB:CC:DD:EE:02",
                IsUp: true,
                IsPhysicalUp: true,
                IsWakeCapable: true,
                Kind: AdapterKind.Ethernet)
        ],
        OnActivateAsync: (email, _, _) => Task.FromResult(new ActivateResponse("session-token", email)),
        OnRegisterDeviceAsync: (_, name, mac, _) => Task.FromResult(CreateRegisterResponse(name, mac)),
        InitialChecks:
        [
            new DiagnosticCheckResult(DiagnosticCheckId.WakeOnLanEnabled, "Wake-on-LAN", DiagnosticCheckStatus.Healthy, "Wake-on-LAN is ready.", false),
            new DiagnosticCheckResult(DiagnosticCheckId.PowerManagementWakeEnabled, "Power management", DiagnosticCheckStatus.Healthy, "This PC can wake from sleep.", false)
        ],
        FixResults: new Dictionary<DiagnosticCheckId, IReadOnlyList<DiagnosticCheckResult>>());

    /// <summary>
    /// The activation callback returns an already-faulted task, so awaiting it throws
    /// InvalidActivationCodeException on every attempt. Adapters and checks are empty, so nothing
    /// beyond activation has data to show.
    /// </summary>
    public static UiTestSetupScenario InvalidActivation { get; } = new(
        SuggestedEmail: "hello@mail.example",
        ComputerName: "DESKTOP-DEMO",
        Adapters: Array.Empty<NetworkAdapter>(),
        OnActivateAsync: (_, _, _) => Task.FromException<ActivateResponse>(new InvalidActivationCodeException()),
        OnRegisterDeviceAsync: (_, name, mac, _) => Task.FromResult(CreateRegisterResponse(name, mac)),
        InitialChecks: Array.Empty<DiagnosticCheckResult>(),
        FixResults: new Dictionary<DiagnosticCheckId, IReadOnlyList<DiagnosticCheckResult>>());

    /// <summary>
    /// Resumes at the Register screen with both tokens seeded. Only the check marked CanFix has
    /// a FixResults entry, so only that check turns Healthy after a fix. The Fast Startup warning
    /// offers only a manual fix hint. The snapshot's AdapterMac and AdapterName match the one listed
    /// adapter.
    /// </summary>
    public static UiTestSetupScenario DiagnosticsFailing { get; } = new(
        SuggestedEmail: "hello@mail.example",
        ComputerName: "DESKTOP-DEMO",
        Adapters:
        [
            new NetworkAdapter(
                Name: "Ethernet 2",
                MacAddress: "AA:BB:CC:DD:EE:02",
                IsUp: true,
                IsPhysicalUp: true,
                IsWakeCapable: true,
                Kind: AdapterKind.Ethernet)
        ],
        OnActivateAsync: (email, _, _) => Task.FromResult(new ActivateResponse("session-token", email)),
        OnRegisterDeviceAsync: (_, name, mac, _) => Task.FromResult(CreateRegisterResponse(name, mac)),
        InitialChecks:
        [
            new DiagnosticCheckResult(
                DiagnosticCheckId.WakeOnLanEnabled,
                "Wake-on-LAN",
                DiagnosticCheckStatus.Error,
                "Wake-on-LAN is off for this adapter.",
                CanFix: true),
            new DiagnosticCheckResult(
                DiagnosticCheckId.FastStartupDisabled,
                "Fast Startup",
                DiagnosticCheckStatus.Warning,
                "Fast Startup can block reliable wake behavior.",
                CanFix: false, ManualFixHint: "Turn off Fast Startup in Windows power settings.")
        ],
        FixResults: new Dictionary<DiagnosticCheckId, IReadOnlyList<DiagnosticCheckResult>>
        {
            [DiagnosticCheckId.WakeOnLanEnabled] =
            [
                new DiagnosticCheckResult(
                    DiagnosticCheckId.WakeOnLanEnabled,
                    "Wake-on-LAN",
                    DiagnosticCheckStatus.Healthy,
                    "Wake-on-LAN is ready.", false)
            ]
        },
        ResumeSnapshot: new SetupProgressSnapshot(
            SetupScreenId.Register,
            Email: "hello@mail.example",
            AdapterMac: "AA:BB:CC:DD:EE:02",
            Timestamp: DateTimeOffset.UtcNow)
        {
            AdapterName = "Ethernet 2"
        },
        SeedCredentials: new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["session_token"] = "session-token",
            ["device_token"] = "device-token"
        });

    /// <summary>
    /// The window resumes at the Adapter screen. The snapshot's MAC and name match the single
    /// listed adapter, so that adapter can be matched to the saved choice. Only a session token is
    /// seeded, with no device token. Timestamp uses UtcNow inside a static initializer, so it is
    /// set once when the type initializes, not per window, and differs from the fixed test clock.
    /// </summary>
    public static UiTestSetupScenario RegisterPreview { get; } = new(
        SuggestedEmail: "hello@mail.example",
        ComputerName: "DESKTOP-DEMO",
        Adapters:
        [
            new NetworkAdapter(
                Name: "Ethernet 2",
                MacAddress: "AA:BB:CC:DD:EE:02",
                IsUp: true,
                IsPhysicalUp: true,
                IsWakeCapable: true,
                Kind: AdapterKind.Ethernet)
        ],
        OnActivateAsync: (email, _, _) => Task.FromResult(new ActivateResponse("session-token", email)),
        OnRegisterDeviceAsync: (_, name, mac, _) => Task.FromResult(CreateRegisterResponse(name, mac)),
        InitialChecks:
        [
            new DiagnosticCheckResult(
                DiagnosticCheckId.WakeOnLanEnabled,
                "Wake-on-LAN",
                DiagnosticCheckStatus.Healthy,
                "Wake-on-LAN is ready.", false)
        ],
        FixResults: new Dictionary<DiagnosticCheckId, IReadOnlyList<DiagnosticCheckResult>>(),
        ResumeSnapshot: new SetupProgressSnapshot(
            SetupScreenId.Adapter,
            Email: "hello@mail.example",
            AdapterMac: "AA:BB:CC:DD:EE:02",
            Timestamp: DateTimeOffset.UtcNow)
        {
            AdapterName = "Ethernet 2"
        },
        SeedCredentials: new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["session_token"] = "session-token"
        });

    /// <summary>
    /// No adapters are listed and the snapshot's AdapterMac is empty, so no saved adapter selection
    /// exists to match. The window resumes at the Activate screen with a session token already
    /// seeded.
    /// </summary>
    public static UiTestSetupScenario AdapterManualMacEntry { get; } = new(
        SuggestedEmail: "hello@mail.example",
        ComputerName: "DESKTOP-DEMO",
        Adapters: Array.Empty<NetworkAdapter>(),
        OnActivateAsync: (email, _, _) => Task.FromResult(new ActivateResponse("session-token", email)),
        OnRegisterDeviceAsync: (_, name, mac, _) => Task.FromResult(CreateRegisterResponse(name, mac)),
        InitialChecks:
        [
            new DiagnosticCheckResult(
                DiagnosticCheckId.WakeOnLanEnabled,
                "Wake-on-LAN",
                DiagnosticCheckStatus.Healthy,
                "Wake-on-LAN is ready.", false)
        ],
        FixResults: new Dictionary<DiagnosticCheckId, IReadOnlyList<DiagnosticCheckResult>>(),
        ResumeSnapshot: new SetupProgressSnapshot(
            SetupScreenId.Activate,
            Email: "hello@mail.example",
            AdapterMac: string.Empty,
            Timestamp: DateTimeOffset.UtcNow),
        SeedCredentials: new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["session_token"] = "session-token"
        });

    /// <summary>
    /// Because UseRealAdapters is true, the empty Adapters list is ignored and adapters come from
    /// NicEnumeratorWindows. The computer name is the machine's own, so results differ between
    /// hosts. Checks stay canned and healthy, and no snapshot or credentials are passed.
    /// </summary>
    public static UiTestSetupScenario RealAdapters { get; } = new(
        SuggestedEmail: "hello@mail.example",
        ComputerName: Environment.MachineName,
        Adapters: Array.Empty<NetworkAdapter>(),
        OnActivateAsync: (email, _, _) => Task.FromResult(new ActivateResponse("session-token", email)),
        OnRegisterDeviceAsync: (_, name, mac, _) => Task.FromResult(CreateRegisterResponse(name, mac)),
        InitialChecks:
        [
            new DiagnosticCheckResult(
                DiagnosticCheckId.WakeOnLanEnabled,
                "Wake-on-LAN",
                DiagnosticCheckStatus.Healthy,
                "Wake-on-LAN is ready.", false),
            new DiagnosticCheckResult(
                DiagnosticCheckId.PowerManagementWakeEnabled,
                "Power management",
                DiagnosticCheckStatus.Healthy,
                "This PC can wake from sleep.", false)
        ],
        FixResults: new Dictionary<DiagnosticCheckId, IReadOnlyList<DiagnosticCheckResult>>(),
        UseRealAdapters: true);

    private static RegisterDeviceResponse CreateRegisterResponse(string name, string macAddress)
        => new(
            DeviceId: "device-123",
            AlexaEndpointId: "endpoint-123",
            Name: name,
            MacAddress: macAddress,
            BroadcastIp: "255.255.255.255",
            DeviceToken: "device-token",
            CreatedAt: DateTimeOffset.Parse("2026-04-23T01:00:00Z"));
}
