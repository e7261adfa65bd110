/*
 * Code-behind for the adapter screen. It maps three buttons to AdapterViewModel actions and opens
 * the help link in the default browser. Each handler does nothing unless the DataContext is an
 * AdapterViewModel.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using TorraZo.App.Setup.ViewModels;

namespace TorraZo.App.Setup.Views;

public partial class AdapterView : UserControl
{
    public AdapterView()
    {
        InitializeComponent();
    }

    private void ChangeButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is AdapterViewModel vm)
            vm.ShowAllAdapters();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Refresh re-runs initialization with allowAutoSkip set to false.
        if (DataContext is AdapterViewModel vm)
            vm.Initialize(allowAutoSkip: false);
    }

    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is AdapterViewModel vm)
            vm.Continue();
    }

    private void HelpLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Opens the link through the shell. Handled suppresses the Hyperlink's built-in
        // navigation.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
