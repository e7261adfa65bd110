/*
 * Language picker control. Choosing an item in its popup list passes that item's Tag to the view
 * model and closes the popup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TorraZo.App.Setup.ViewModels;

namespace TorraZo.App.Setup.Views;

public partial class LanguagePill : UserControl
{
    public LanguagePill()
    {
        InitializeComponent();
    }

    private void OptionsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not LanguagePillViewModel viewModel)
            return;

        // A selection change that only removes an item, or that adds something other than a
        // LanguagePillOption, is ignored.
        if (e.AddedItems.Count == 0 || e.AddedItems[0] is not LanguagePillOption option)
            return;

        viewModel.Select(option.Tag);
        // The popup is closed only after a real selection has been applied.
        MenuPopup.IsOpen = false;
    }
}
