/*
 * Page code that gets its view model through the constructor and passes each list tap's item index
 * to that model's select command.
 */
using RalriVel.ViewModels;

namespace RalriVel.Views;

public partial class FinanceView : ContentPageBase
{
    public FinanceView(FinanceViewModel viewModel)
    {
        BindingContext = viewModel;
        InitializeComponent();
    }

    private void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
    {
        // A tap is ignored when the binding context is not this view model or the command refuses
        // the index.
        if (BindingContext is FinanceViewModel viewModel && viewModel.SelectCommand.CanExecute(e.ItemIndex))
        { 
            viewModel.SelectCommand.Execute(e.ItemIndex);
        }
    }
}
