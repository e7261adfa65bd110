using System.Windows;

namespace TorraZo.App.Host;

/// <summary>
/// Shown instead of a crash when the dispatcher meets a render fault: a message and a close button.
/// </summary>
public partial class RenderErrorWindow : Window
{
    public RenderErrorWindow()
    {
        InitializeComponent();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
