/*
 * The main page, bound to the injected MainViewModel. A ScrollToAddress message scrolls its tree,
 * and scrolling reports the range of visible rows to the view model.
 */
using RalriVel.Messages;
using RalriVel.ViewModels;

namespace RalriVel.Views;

public partial class MainView : ContentPageBase
{
    public MainView(MainViewModel viewModel)
    {
        BindingContext = viewModel;
        InitializeComponent();

        // The handler uses r rather than this and dispatches the scroll, so any thread can send
        // the message.
        WeakReferenceMessenger.Default.Register<MainView, ScrollToAddress>(this, (r, m) =>
            r.Dispatcher.Dispatch(() => r.tree.ScrollTo(m.Value, -1, ScrollToPosition.Start, false)));
    }

    /// <summary>
    /// The rows in view tell the view model which snapshots to refresh.
    /// </summary>
    private void Tree_Scrolled(object? sender, ItemsViewScrolledEventArgs e)
    {
        if (BindingContext is MainViewModel vm)
            vm.ScrolledTo(null, e.FirstVisibleItemIndex, e.LastVisibleItemIndex);
    }
}
