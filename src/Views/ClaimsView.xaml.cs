using RalriVel.Controls;
using RalriVel.ViewModels;
using RalriVel.Infrastructure;

namespace RalriVel.Views;

public partial class ClaimsView : ContentPageBase
{
    public ClaimsView( ClaimsViewModel viewModel )
    {
        // Set before InitializeComponent so the XAML bindings resolve against the view model as
        // the page is built.
        BindingContext = viewModel;
        InitializeComponent();

        viewModel.PropertyChanged += SyncPropertyChanged;
    }

    void
    SyncPropertyChanged( object sender, System.ComponentModel.PropertyChangedEventArgs e )
    {
        if( e.PropertyName != "SyncScrollToStart" )
            return;

        try
        {
            // Scrolls only when the list has items; a null context makes the comparison false, and
            // a context of another type throws and is caught below.
            if( ((ObservableRangeCollection<ClaimItem>)collection.BindingContext)?.Count > 0 )
                collection.ScrollTo( 0, -1, ScrollToPosition.Start, true );
        }
        catch { }
    }
}
