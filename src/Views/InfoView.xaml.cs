/*
 * Gives the info page the view model passed to its constructor.
 */
using RalriVel.ViewModels;

namespace RalriVel.Views;

public partial class InfoView
{
    public InfoView(InfoViewModel viewModel)
    {
        // Set before InitializeComponent, so XAML bindings find it at once.
        BindingContext = viewModel;
        InitializeComponent();
    }
}
