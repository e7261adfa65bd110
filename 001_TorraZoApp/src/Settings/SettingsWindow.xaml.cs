/*
 * Code-behind for the settings window: it builds the view model from the request, binds it as
 * DataContext, and forwards button clicks to the view model and its action callbacks. Once the
 * native window handle exists, it caps the scrollable content's height so the window fits the
 * monitor's work area. The view model is disposed when the window closes. Handlers for
 * long-running actions disable their button while the work runs; quit failures are caught and
 * logged.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorraZo.App.Host;
using TorraZo.App.Setup.Views;
using TorraZo.Core.Api;
using TorraZo.Core.Configuration;
using TorraZo.Core.Logging;
using TorraZo.Core.Updater;
using WinForms = System.Windows.Forms;

namespace TorraZo.App.Settings;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Extra space in device-independent units kept free below the window, on top of the caption
    /// and fixed chrome.
    /// </summary>
    private const double WorkAreaMargin = 24;
    private readonly SettingsWindowViewModel _viewModel;

    internal SettingsWindow(SettingsWindowRequest request)
    {
        InitializeComponent();
        // Sizing needs the window handle to find its monitor, and the handle exists only from
        // SourceInitialized on.
        SourceInitialized += OnSourceInitialized;

        _viewModel = new SettingsWindowViewModel(
            request.Runtime,
            request.UpdateService,
            request.Dispatcher,
            request.Logger,
            request.GetDeviceName,
            request.VersionText,
            request.IsAutostartEnabled,
            request.IsAutoUpdateEnabled,
            request.IsSelfUpdateEnabled,
            request.IsRelayEnabled,
            new SettingsWindowActions(
                request.RerunSetupAsync,
                request.ManageSubscription,
                request.ViewLogs,
                request.ViewConfigs,
                request.SetAutostartEnabledAsync,
                request.SetAutoUpdateEnabled,
                request.SetRelayElectionAsync,
                request.InstallUpdateAsync,
                request.SendDiagnosticsAsync,
                request.QuitAsync),
            request.InitialLanguageTag,
            request.PersistLanguage,
            null,
            request.GetAdapterMac,
            request.GetAccountEmail,
            request.GetAccountName);

        DataContext = _viewModel;

        Closed += (_, _) =>
        {
            _viewModel.Dispose();
        };
    }

    private async void OnRelayElectionClick(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox checkBox)
        {
            // IsChecked is nullable; an indeterminate (null) state is sent as false.
            await _viewModel.SetRelayEnabledAsync(checkBox.IsChecked == true);
        }
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // Screen.WorkingArea is in physical pixels, so it is divided by the DPI scale below to get
        // WPF units.
        var workingArea = WinForms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(this).Handle).WorkingArea;
        var dpiScaleY = VisualTreeHelper.GetDpi(this).DpiScaleY;
        // Guards the division below; a zero or negative scale is treated as 100%.
        if (dpiScaleY <= 0)
        {
            dpiScaleY = 1;
        }

        // Example: a 1040 px tall work area at scale 1.25 gives 832 units.
        var availableHeight = workingArea.Height / dpiScaleY;
        // A positive value in this environment variable, parsed with the invariant culture,
        // replaces the measured height.
        if (double.TryParse(Environment.GetEnvironmentVariable("WOV_TEST_WORKAREA_DIP"), NumberStyles.Float, CultureInfo.InvariantCulture, out var testAvailableHeight) && testAvailableHeight > 0)
        {
            availableHeight = testAvailableHeight;
        }

        // Caption height plus 48 for the window's own chrome plus the 24 margin; with a 23-unit
        // caption this is 95.
        var reservedHeight =
            SystemParameters.WindowCaptionHeight
            + 48
            + WorkAreaMargin;

        // Example: 832 - 95 = 737 is used; on a very short screen the height never drops below
        // 240.
        ContentScrollViewer.MaxHeight = Math.Max(240, availableHeight - reservedHeight);
    }

    private async void OnRerunSetupClick(object sender, RoutedEventArgs e)
    {
        await _viewModel.Actions.RerunSetupAsync();
        // Close is skipped if the rerun throws, leaving the window open.
        Close();
    }

    private void OnManageSubscriptionClick(object sender, RoutedEventArgs e)
    {
        _viewModel.Actions.ManageSubscription();
    }

    private void OnViewLogsClick(object sender, RoutedEventArgs e)
    {
        _viewModel.Actions.ViewLogs();
    }

    private void OnViewConfigsClick(object sender, RoutedEventArgs e)
    {
        _viewModel.Actions.ViewConfigs();
    }

    private async void OnSendDiagnosticsClick(object sender, RoutedEventArgs e)
    {
        SendDiagnosticsButton.IsEnabled = false;
        try
        {
            await _viewModel.SendDiagnosticsAsync();
        }
        finally
        {
            // Re-enabled in finally so a failed send does not leave the button disabled.
            SendDiagnosticsButton.IsEnabled = true;
        }
    }

    private async void OnInstallUpdateClick(object sender, RoutedEventArgs e)
    {
        _viewModel.LogInstallUpdateClicked();
        // Not re-enabled afterwards, even if the install fails.
        InstallUpdateButton.IsEnabled = false;
        await _viewModel.Actions.InstallUpdateAsync();
    }

    private async void OnQuitClick(object sender, RoutedEventArgs e)
    {
        _viewModel.LogQuitClicked();
        try
        {
            await _viewModel.Actions.QuitAsync();
        }
        catch (Exception ex)
        {
            _viewModel.LogQuitFailure(ex);
        }
    }
}
