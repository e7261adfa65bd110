/*
 * Builds a new context menu (open settings, separator, quit) with labels read from Strings at
 * build time, so TrayIcon must rebuild it to pick up a culture change.
 */
using System.Windows.Forms;
using TorraZo.App.Localization;

namespace TorraZo.App.Tray;

internal static class TrayMenuBuilder
{
    public static ContextMenuStrip Build(TrayMenuActions actions)
    {
        var menu = new ContextMenuStrip();

        menu.Items.Add(Strings.Get("Tray_Menu_OpenSettings"), null, async (_, _) => await actions.OpenSettingsAsync());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Strings.Get("Tray_Menu_Quit"), null, async (_, _) => await actions.QuitAsync());

        return menu;
    }
}
