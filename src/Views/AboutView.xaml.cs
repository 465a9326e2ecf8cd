/*
 * Page that shows the injected view model through XAML bindings.
 */
using RalriVel.ViewModels;

namespace RalriVel.Views;

public partial class AboutView : ContentPageBase
{
	public AboutView(AboutViewModel viewModel)
	{
		// Set before InitializeComponent so bindings resolve against it once created.
		BindingContext = viewModel;
		InitializeComponent();
	}
}
