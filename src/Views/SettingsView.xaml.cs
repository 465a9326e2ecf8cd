/*
 * Settings page whose bindings resolve against the view model passed to its constructor.
 */
using RalriVel.ViewModels;

namespace RalriVel.Views;

public partial class SettingsView : ContentPage 
{
	public SettingsView(SettingsViewModel viewModel)
	{
		// Set before InitializeComponent so the XAML bindings find the view model as soon as they
		// load.
		BindingContext = viewModel;
        InitializeComponent();
    }
}
