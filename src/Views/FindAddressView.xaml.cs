/*
 * Shows a page bound to the injected view model and hands any tapped Address in its list to the
 * view model's select command.
 */
using RalriVel.ViewModels;
using RalriVel.Models;

namespace RalriVel.Views;

public partial class FindAddressView : ContentPageBase
{
    public FindAddressView(FindAddressViewModel viewModel)
    {
        BindingContext = viewModel;
        InitializeComponent();
    }

    private void ListView_ItemTapped(object? sender, ItemTappedEventArgs e)
    {
        if (BindingContext is FindAddressViewModel vm)
        {
            // Taps on items that are not Address, or that the command refuses, are ignored.
            if (e.Item is Address address && vm.SelectAddressCommand.CanExecute(address))
                vm.SelectAddressCommand.Execute(address);
        }
    }
}
