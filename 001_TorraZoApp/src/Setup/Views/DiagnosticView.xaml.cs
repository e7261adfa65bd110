/*
 * Code-behind for the diagnostic screen. It routes fix and continue clicks to DiagnosticViewModel
 * and opens the setup guide link in the default browser.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using TorraZo.App.Setup.ViewModels;

namespace TorraZo.App.Setup.Views;

public partial class DiagnosticView : UserControl
{
    public DiagnosticView()
    {
        InitializeComponent();
    }

    private async void FixButton_Click(object sender, RoutedEventArgs e)
    {
        // One shared handler serves every fix button. Each button carries its check in Tag, and a
        // click whose Tag is not a DiagnosticCheckViewModel is ignored.
        if (DataContext is DiagnosticViewModel vm &&
            sender is Button button &&
            button.Tag is DiagnosticCheckViewModel check)
        {
            await vm.FixAsync(check);
        }
    }

    /// <summary>
    /// This is an async void handler, so exceptions thrown by ContinueAsync surface on the
    /// dispatcher.
    /// </summary>
    private async void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is DiagnosticViewModel vm)
            await vm.ContinueAsync();
    }

    private void SetupGuideLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Opens the link through the shell and marks it handled to stop the Hyperlink's own
        // navigation.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
