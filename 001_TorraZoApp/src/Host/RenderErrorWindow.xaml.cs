using System.Windows;
using System.Windows.Interop;

namespace TorraZo.App.Host;

/// <summary>
/// Shown instead of a crash when the dispatcher meets a render fault: a message and a close button.
/// </summary>
public partial class RenderErrorWindow : Window
{
    public RenderErrorWindow()
    {
        InitializeComponent();
        SourceInitialized += OnSourceInitialized;
    }

    /// <summary>
    /// This window is drawn by the software rasterizer whatever the process render mode, since it is shown after the
    /// hardware pipeline failed.
    /// </summary>
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        if (PresentationSource.FromVisual(this) is HwndSource source)
        {
            source.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
