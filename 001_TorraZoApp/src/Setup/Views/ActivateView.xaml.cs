/*
 * Forwards the activation screen's button click and its dashboard hyperlink to the view model and
 * the default browser.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using TorraZo.App.Setup.ViewModels;

namespace TorraZo.App.Setup.Views;

public partial class ActivateView : UserControl
{
    public ActivateView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// This is an async void handler, so any exception SubmitAsync lets through surfaces on the
    /// dispatcher.
    /// </summary>
    private async void SubmitButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ActivateViewModel vm)
            await vm.SubmitAsync();
    }

    private void DashboardLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // The link opens through the shell in the default browser. Setting Handled stops the
        // Hyperlink's own navigation.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
