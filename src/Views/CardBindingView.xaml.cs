/*
 * Page that receives its view model in the constructor and binds to it before building its markup.
 */
using RalriVel.ViewModels;

namespace RalriVel.Views
{
    public partial class CardBindingView : ContentPageBase
    {
        public CardBindingView(CardBindingViewModel viewModel)
        {
            // This is set first, so bindings created during InitializeComponent already have the
            // view model.
            BindingContext = viewModel;
            InitializeComponent();
        }
    }
}
