/*
 * Holds one setup progress snapshot in memory: Load returns the constructor value or the last
 * saved one, and Delete sets it back to null.
 */
using TorraZo.App.Setup;

namespace TorraZo.App.UiTesting;

internal sealed class UiTestSetupProgressStore : ISetupProgressStore
{
    private SetupProgressSnapshot? _snapshot;

    public UiTestSetupProgressStore(SetupProgressSnapshot? snapshot)
    {
        _snapshot = snapshot;
    }

    public SetupProgressSnapshot? Load() => _snapshot;

    public void Save(SetupProgressSnapshot snapshot) => _snapshot = snapshot;

    public void Delete() => _snapshot = null;
}
