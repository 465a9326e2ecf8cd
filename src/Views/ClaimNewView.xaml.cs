/*
 * A page that sets the injected ClaimNewViewModel as its binding context before loading its XAML.
 */
using RalriVel.ViewModels;

namespace RalriVel.Views;

public partial class ClaimNewView : ContentPageBase
{
    public ClaimNewView(ClaimNewViewModel viewModel)
    {
        BindingContext = viewModel;
        InitializeComponent();
    }
}
