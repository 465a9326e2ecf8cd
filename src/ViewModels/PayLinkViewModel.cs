/*
 * Shows a payment link received through navigation and lets the user open it in the system
 * browser, copy it to the clipboard or return up the navigation stack. InitializeAsync reads the
 * link from the query parameters, and the commands use the stored value afterwards, so until then
 * the pay command does nothing.
 */
using CommunityToolkit.Mvvm.Input;
using RalriVel.Models;
using RalriVel.Services;
using RalriVel.ViewModels.Base;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace RalriVel.ViewModels
{
    public partial class PayLinkViewModel : ViewModelBase
    {
        private string _url;
        private DateTimeOffset _lastTapTime;

        public PayLinkViewModel(
            INavigationService navigationService,
            ISettingsService settingsService) : base(navigationService, settingsService, false)
        {
        }

        public override Task InitializeAsync()
        {
            // The value is taken only when it is a PaymentURL, and any other type leaves the link
            // unset.
            if (QueryParams.TryGetValue("PaymentURL", out var param))
            {
                if (param is PaymentURL url)
                {
                    _url = url.FormURL;
                }
            }

            return base.InitializeAsync();
        }

        [RelayCommand]
        private async Task PayAsync()
        {
            if (string.IsNullOrEmpty(_url))
            {
                return;
            }

            try
            {
                await Browser.Default.OpenAsync(_url, new BrowserLaunchOptions
                {
                    LaunchMode = BrowserLaunchMode.SystemPreferred,
                    TitleMode = BrowserTitleMode.Hide,
                });
            }
            catch
            {
                // A failed browser launch is reported through AlertMessage, which is set on the
                // main thread because the view binds to it.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    AlertMessage = "Не удалось открыть браузер";
                });
            }
        }

        [RelayCommand]
        private async Task CopyAsync()
        {
            await Clipboard.Default.SetTextAsync(_url);
        }

        [RelayCommand]
        private void BackToRoot()
        {
            // The relative route goes up three levels of the navigation stack in one step.
            NavigateTo("../../..");
        }
    }
}
