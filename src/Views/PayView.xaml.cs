/*
 * Payment page whose XAML bindings resolve against the supplied view model.
 */
using RalriVel.ViewModels;

namespace RalriVel.Views;

public partial class PayView : ContentPageBase
{
	public PayView(PayViewModel viewModel)
	{
        // Set before InitializeComponent so bindings find their source immediately.
        BindingContext = viewModel;
		InitializeComponent();
    }
}
