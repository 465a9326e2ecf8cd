/*
 * Shows a claim page bound to a ClaimViewModel and, on a button click, lets the user forward the
 * claim's PIN text by SMS, a messenger link, or the clipboard; any failure in that step ends in
 * one alert.
 */
using RalriVel.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace RalriVel.Views;

public partial class ClaimView : ContentPageBase {
    public ClaimView(ClaimViewModel viewModel) {
        // Assigned before InitializeComponent, so bindings built there resolve against the view
        // model at once.
        BindingContext = viewModel;
        InitializeComponent();
    }

    private async void Button_Clicked(object sender, EventArgs e) {
            // Nothing happens unless the context is a ClaimViewModel and sending is enabled.
            if (BindingContext is ClaimViewModel vm && vm.SendPinEnabled) {
                // A cancel or dismiss matches no branch below, so nothing is sent and no alert
                // appears.
                string resAct = await DisplayActionSheet("Переслать пин-код заявки", "Отмена", null,
                    "СМС", "Viber", "WhatsApp", "Telegram", "Копировать");
                string pinText = vm.SendPinText;
                // Only the URI branches use this; SMS and clipboard take the raw text, and a space
                // becomes "+".
                string encodedText = System.Net.WebUtility.UrlEncode(pinText);
                bool ok = true;
                try {
                    if (resAct == "СМС") {
                        // An empty recipient list leaves the number for the user to enter.
                        var message = new SmsMessage(pinText, new string[0]);
                        await Sms.Default.ComposeAsync(message);
                    } else if (resAct == "Viber") {
                        var uri = new Uri("viber://forward?text=" + encodedText);
                        await Launcher.Default.OpenAsync(uri);
                    } else if (resAct == "WhatsApp") {
                        var uri = new Uri("whatsapp://send?text=" + encodedText);
                        await Launcher.Default.OpenAsync(uri);
                    } else if (resAct == "Telegram") {
                        var uri = new Uri("tg://msg?text=" + encodedText);
                        await Launcher.Default.OpenAsync(uri);
                    } else if (resAct == "Копировать") {
                        await Clipboard.Default.SetTextAsync(pinText);
                    }
                } catch {
                    ok = false;
                }
                if (!ok) {
                    await DisplayAlert("Отправка сообщения", "Не удалось открыть приложение", "Отмена");
                }
            }

    }
}
