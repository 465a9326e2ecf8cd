/*
 * Page whose injected view model becomes its binding context.
 */
using RalriVel.ViewModels;

namespace RalriVel.Views;

public partial class PayLinkView : ContentPageBase
{
	public PayLinkView(PayLinkViewModel viewModel)
	{
		// Set before InitializeComponent, so the XAML bindings already find this context.
		BindingContext = viewModel;
		InitializeComponent();
	}
}
