namespace TorraZo.App.Host;

// The packaged app owns its Startup task; the legacy Run key is not used there.
internal static class DualChannelAutostartMigration
{
    // Remove the legacy HKCU Run entry on the packaged channel.
    // No-op for the unpackaged channel.
    public static Task MigrateAsync(bool isPackaged, ILegacyRunAutostart legacyRunAutostart)
    {
        ArgumentNullException.ThrowIfNull(legacyRunAutostart);
        if (!isPackaged)
        {
            return Task.CompletedTask;
        }

        // Removal is requested only when a matching Run value exists, so a missing entry launches
        // nothing.
        if (legacyRunAutostart.IsRegistered())
        {
            legacyRunAutostart.Remove();
        }

        return Task.CompletedTask;
    }
}
