using RalriVel.ViewModels.Base;

namespace RalriVel.Views;

/// <summary>
/// Content page base class connecting view to view model for every page.
/// </summary>
public abstract class ContentPageBase : ContentPage
{
    public ContentPageBase()
    {
        // An empty title keeps the next page's back button from showing this page's title.
        NavigationPage.SetBackButtonTitle(this, string.Empty);
    }

    /// <summary>
    /// Called after view model is set. Used for view model initialization.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Pages without a view model binding context skip initialization.
        if (BindingContext is not IViewModelBase viewModel)
        {
            return;
        }
        // Initialization runs on every appearance, not once, so returning to this page prepares
        // its view model again.
        await viewModel.InitializeAsyncCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Called before view model is cleared.
    /// </summary>
    protected override async void OnDisappearing()
    {
        base.OnDisappearing();
        if (BindingContext is not IViewModelBase viewModel)
        {
            return;
        }
        // Releasing the view model here pairs with initialization in OnAppearing.
        await viewModel.DisappearAsync();
    }
}
