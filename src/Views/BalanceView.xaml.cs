/*
 * Page whose XAML bindings resolve against the injected balance view model.
 */
using RalriVel.ViewModels;
using Microsoft.Maui.Controls;

namespace RalriVel.Views;

public partial class BalanceView : ContentPageBase
{
    public BalanceView(BalanceViewModel viewModel)
    {
        // Assigned before InitializeComponent, so bindings created there find this context
        // immediately.
        BindingContext = viewModel;
        InitializeComponent();
    }
}
