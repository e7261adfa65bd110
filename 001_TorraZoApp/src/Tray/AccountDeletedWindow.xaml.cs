/*
 * Window that can be closed only through its quit button: the click sets a flag first, and any
 * other close request is cancelled while the flag is unset.
 */
using System.ComponentModel;
using System.Windows;

namespace TorraZo.App.Tray;

public partial class AccountDeletedWindow : Window
{
    private bool _allowClose;

    public AccountDeletedWindow()
    {
        InitializeComponent();
        Closing += OnClosing;
    }

    private void OnQuitClick(object sender, RoutedEventArgs e)
    {
        _allowClose = true;
        Close();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!_allowClose)
        {
            e.Cancel = true;
        }
    }
}
