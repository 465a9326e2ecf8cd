/*
 * Help page whose constructor receives its view model and makes it the data source for the page's
 * bindings.
 */
using RalriVel.ViewModels;

namespace RalriVel.Views;

public partial class HelpView : ContentPage
{
	public HelpView(HelpViewModel viewModel)
	{
		// The view model is assigned before InitializeComponent, so bindings created while loading
		// the XAML already have it as their data source.
		BindingContext = viewModel;
		InitializeComponent();
	}
}
