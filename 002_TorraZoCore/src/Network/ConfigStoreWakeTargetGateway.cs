/*
 * Adapts a ConfigStore to the wake-target gateway interface. Reads load the config fresh from the
 * store each time, and persisting a wake target rewrites three adapter fields in a single Update
 * call.
 */
using TorraZo.Core.Configuration;

namespace TorraZo.Core.Network;

public sealed class ConfigStoreWakeTargetGateway : IWakeTargetConfigGateway
{
    private readonly ConfigStore _store;

    public ConfigStoreWakeTargetGateway(ConfigStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public AgentConfig Current => _store.Load();

    public Task PersistWakeTargetAsync(string macAddress, string? adapterStableId, int? stateVersion, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The MAC is stored upper-cased. A blank adapter id or a null version keeps the stored
        // value, so a null stateVersion leaves DesiredAdapterVersion unchanged.
        _store.Update(current => current with
        {
            SelectedAdapterMac = macAddress.ToUpperInvariant(),
            SelectedAdapterId = string.IsNullOrWhiteSpace(adapterStableId) ? current.SelectedAdapterId : adapterStableId,
            DesiredAdapterVersion = stateVersion ?? current.DesiredAdapterVersion
        });
        return Task.CompletedTask;
    }
}
