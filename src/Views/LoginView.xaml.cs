/*
 * Login page code-behind: the injected view model becomes the binding context, and when the SMS
 * stack turns visible the SMS entry is focused after a short delay.
 */
using RalriVel.ViewModels;

namespace RalriVel.Views;

public partial class LoginView : ContentPageBase
{
	public LoginView(LoginViewModel viewModel)
	{
		BindingContext = viewModel;
		InitializeComponent();
	}

    private void Stack_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Acts only on IsVisible changes, and only when the SMS stack is now shown.
        if (e.PropertyName == nameof(Microsoft.Maui.Controls.StackLayout.IsVisible)
            && smsStack?.IsVisible == true)
        {
#pragma warning disable CS4014 // Так как этот вызов не ожидается, выполнение существующего метода продолжается до выполнения вызова
            Task.Run(async () =>
            {
                await Task.Delay(200);

                // The delay runs on a pool thread, so focusing is sent back to the main thread.
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                {
                    smsEntry?.Focus();
                });
            });
#pragma warning restore CS4014 // Так как этот вызов не ожидается, выполнение существующего метода продолжается до выполнения вызова
        }
    }
}
