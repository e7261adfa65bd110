/*
 * Exercises ConfigStore against a real file in a per-test temporary directory, using a TestClock
 * and a RecordingLogger whose entries the tests inspect. Saving then loading must round-trip every
 * AgentConfig field. A malformed file must be moved aside, with defaults returned on load. Update
 * must persist its transform and log when it turns SetupComplete off.
 */
using TorraZo.Core.Configuration;
using TorraZo.Tests.Fakes;

namespace TorraZo.Tests.Core;

public sealed class ConfigStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("torrazo-cfg-").FullName;
    private readonly RecordingLogger _log = new();
    private readonly ConfigStore _store;

    public ConfigStoreTests() => _store = new ConfigStore(Path.Combine(_dir, "agent-config.json"), new TestClock(), logger: _log);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Save_then_load_round_trips_with_snake_case_keys_and_leaves_no_temp_file()
    {
        var config = new AgentConfig("https://api.service-host.example", "d1", "PC", "AA:BB:CC:DD:EE:FF", true,
            DesiredAdapterVersion: 3, PreferredLanguage: "nl", SelectedAdapterId: "{guid}", UserPinned: true, RelayEnabled: true);

        _store.Save(config);

        Assert.Equal(config, _store.Load());
        Assert.Contains("\"selected_adapter_mac\"", File.ReadAllText(Path.Combine(_dir, "agent-config.json")));
        // Exactly one file left in the directory shows that saving left no temporary file beside
        // the config.
        Assert.Single(Directory.GetFiles(_dir));
    }

    [Fact]
    public void A_corrupt_file_is_quarantined_and_defaults_are_returned()
    {
        File.WriteAllText(Path.Combine(_dir, "agent-config.json"), "{ not json");

        Assert.Equal(AgentConfig.Default, _store.Load());

        var moved = Assert.Single(Directory.GetFiles(_dir));
        // The quarantine name is the config file name plus a corrupt suffix stamped from the
        // TestClock's fixed start time, down to milliseconds. Further text follows that the test
        // does not pin.
        Assert.StartsWith("agent-config.json.corrupt-20260101000000000-", Path.GetFileName(moved));
        // The corrupt contents are moved rather than rewritten, so the original text survives for
        // inspection.
        Assert.Equal("{ not json", File.ReadAllText(moved));
        Assert.True(_log.Has("config_quarantined_corrupt"));
    }

    [Fact]
    public void Update_persists_the_transform_and_warns_when_setup_complete_is_cleared()
    {
        _store.Save(AgentConfig.Default with { DeviceId = "d1", SetupComplete = true });

        // Update returns the transformed config. The DeviceId written by the earlier Save must
        // carry through unchanged.
        var next = _store.Update(c => c with { SetupComplete = false, DeviceName = "PC" });

        Assert.Equal(next, _store.Load());
        Assert.Equal(("d1", "PC", false), (next.DeviceId, next.DeviceName, next.SetupComplete));
        Assert.True(_log.Has("config_setup_complete_cleared"));
    }
}
