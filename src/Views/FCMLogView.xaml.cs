/*
 * Page that receives its view model through the constructor and binds to it.
 */
using RalriVel.ViewModels;
using Microsoft.Maui.Controls;

namespace RalriVel.Views;

public partial class FCMLogView : ContentPageBase
{
    public FCMLogView(FCMLogViewModel viewModel)
    {
        // Set before InitializeComponent, so the XAML bindings find the view model when created.
        BindingContext = viewModel;
        InitializeComponent();
    }
}
