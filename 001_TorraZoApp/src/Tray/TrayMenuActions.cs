/*
 * Async callbacks for the tray menu's two items.
 */
namespace TorraZo.App.Tray;

internal sealed record TrayMenuActions(
    Func<Task> OpenSettingsAsync,
    Func<Task> QuitAsync);
