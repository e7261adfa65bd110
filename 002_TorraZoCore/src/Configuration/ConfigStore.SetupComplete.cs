using System.Text.Json;

namespace TorraZo.Core.Configuration;

public sealed partial class ConfigStore
{
    /// <summary>
    /// The <c>setup_complete</c> flag as it stands on disk, or null when the file is absent or unreadable.
    /// </summary>
    private bool? ReadOnDiskSetupComplete()
    {
        try
        {
            if (!_fs.Exists(_path))
            {
                return null;
            }

            return JsonSerializer.Deserialize<AgentConfig>(_fs.ReadAllText(_path), JsonOptions)?.SetupComplete;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
