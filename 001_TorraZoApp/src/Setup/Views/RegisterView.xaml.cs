/*
 * Code-behind for the registration screen. It forwards Submit and Back clicks to
 * RegisterViewModel, and ignores them when the DataContext is of any other type.
 */
using System.Windows;
using System.Windows.Controls;
using TorraZo.App.Setup.ViewModels;

namespace TorraZo.App.Setup.Views;

public partial class RegisterView : UserControl
{
    public RegisterView()
    {
        InitializeComponent();
    }

    private async void SubmitButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is RegisterViewModel vm)
            await vm.SubmitAsync();
    }

    /// <summary>
    /// Back is synchronous, unlike Submit, which is awaited.
    /// </summary>
    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is RegisterViewModel vm)
            vm.GoBack();
    }
}
