/*
 * Profile page code-behind that binds its XAML to an injected view model.
 */
using RalriVel.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace RalriVel.Views;

public partial class ProfileView : ContentPageBase
{
    public ProfileView(ProfileViewModel viewModel)
    {
        // Assigned before InitializeComponent so XAML bindings resolve against it as they load.
        BindingContext = viewModel;
        InitializeComponent();
    }
}
