using System.Windows;

namespace TorraZo.App.UiTesting;

/// <summary>
/// Hand-built mirror of the tray icon's right-click menu (TrayMenuBuilder's entries, under the same string keys), since
/// the native menu cannot be rendered to a PNG.
/// </summary>
public partial class TrayRightClickMenuTestWindow : Window
{
    public TrayRightClickMenuTestWindow()
    {
        InitializeComponent();
    }
}
