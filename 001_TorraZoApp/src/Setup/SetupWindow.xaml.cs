/*
 * Shows the setup wizard with its view model as DataContext and starts the wizard once when the
 * window loads. It closes when the wizard reports completion, and on close it unsubscribes and
 * disposes the view model.
 */
using System;
using System.Windows;
using TorraZo.App.Setup.ViewModels;

namespace TorraZo.App.Setup;

public partial class SetupWindow : Window
{
    private readonly SetupWizardViewModel _viewModel;
    private bool _started;

    internal SetupWindow(SetupWizardViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        Loaded += OnLoaded;
        Closed += OnClosed;
        _viewModel.Completed += OnCompleted;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once, so the flag keeps StartAsync to a single run.
        if (_started)
        {
            return;
        }

        _started = true;
        await _viewModel.StartAsync();
    }

    private void OnCompleted(object? sender, EventArgs e)
    {
        Close();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _viewModel.Completed -= OnCompleted;
        _viewModel.Dispose();
    }
}
