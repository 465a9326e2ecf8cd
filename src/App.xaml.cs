using CommunityToolkit.Mvvm.Messaging;
using RalriVel.Messages;
using RalriVel.Services;
#if ANDROID
using Android.Content.Res;
using Android.Graphics;
#endif
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using static Microsoft.Maui.Controls.VisualStateManager;
using Microsoft.Maui.ApplicationModel;

namespace RalriVel;

public partial class App : Application {
    private readonly IDBStorage _storage;
    private readonly ISettingsService _settingsService;
    private readonly INavigationService _navigationService;
    private readonly IWebService _webService;
    private readonly INotificationService _notificationService;


    public App(IWebService webService, ISettingsService settingsService, INavigationService navigationService, INotificationService notificationService) {
        _settingsService = settingsService;
        _storage = _settingsService.Storage;
        _navigationService = navigationService;
        _webService = webService;
        _notificationService = notificationService;

#if ANDROID
        // Fix the highlight colour in the Entry control on Android
        EntryHandler.Mapper.AppendToMapping("Entry", (handler, view) => {
            // The theme in force is read when the handler maps, so SetTheme must have run first
            // for dark-mode cursors to be tinted.
            bool isDarkMode = Application.Current.RequestedTheme == AppTheme.Dark;

            // The mapping runs for every Entry, so the transparent tint applies app-wide; the
            // cursor tint below uses API 29 calls, hence the version check.
            handler.PlatformView.BackgroundTintList = ColorStateList.ValueOf(Android.Graphics.Color.Transparent); // removes the 'normal' state bottom border
            if (isDarkMode && OperatingSystem.IsAndroidVersionAtLeast(29)) {
                handler.PlatformView.TextCursorDrawable.SetTint(Colors.LightGray.ToPlatform());
            }
        });
#endif

        InitializeComponent();

        MainPage = new AppShell(navigationService);

        // The handler polls Shell.Current up to 11 times, 200 ms apart (about 2.2 s), blocking the
        // calling thread while it waits.
        WeakReferenceMessenger.Default.Register<FCMMessageClick>(this, (recipient, message) => {
            // wait for Shell.Current to be ready - these messages arrive before Shell is fully loaded
            for (int i = 0; i <= 10; i++) {
                if (Shell.Current != null) {
                    break;
                }
                Task.Delay(200).Wait();
            }

            try {
                // we can't navigate because the app is not running!
                if (Shell.Current is null) { return; }

                var currentRoute = _navigationService.Route;

                // Routes ending in Pay, Registration or Login are left alone so a tap never
                // interrupts a payment, sign-up or sign-in; FCMLog is skipped because it is
                // already showing.
                if (currentRoute.EndsWith("Pay") || currentRoute.EndsWith("Registration") || currentRoute.EndsWith("Login") || currentRoute.EndsWith("FCMLog")) {
                    return;
                }
                _navigationService.NavigateTo("//Info/FCMLog");
            }
            catch { } // go where we were - may already be there

        });
    }

    protected override void OnStart() {
        base.OnStart();

        // OnStart reuses OnResume so the first launch also applies the theme and checks sync.
        OnResume();
        // Subscribed after the initial SetTheme so system changes re-apply the setting; the
        // dispatch moves the work onto the UI thread.
        RequestedThemeChanged += App_RequestedThemeChanged;
    }


    protected override void OnSleep() {
        // The theme is re-applied before saving the tab and state.
        SetTheme();
        _navigationService.StoreCurrentTab();
        _settingsService.SaveState();
    }

    private void App_RequestedThemeChanged(object? sender, AppThemeChangedEventArgs e) {
        Dispatcher.Dispatch(() =>
        {
            SetTheme();
        });
    }

    /// <summary>
    /// A stored "Dark" or "Light" wins; any other value, including null, leaves the theme
    /// unspecified, so the app follows the system theme, also when it changes later.
    /// </summary>
    private void SetTheme() {
        var theme = _settingsService.State.CurrentTheme;
        if (theme == "Dark") {
            Application.Current.UserAppTheme = AppTheme.Dark;
        }
        else if (theme == "Light") {
            Application.Current.UserAppTheme = AppTheme.Light;
        }
        else {
            // default - the system theme
            Application.Current.UserAppTheme = AppTheme.Unspecified;
        }
    }


    protected override void OnResume() {
        SetTheme();
        _notificationService.CheckSync(false);
    }

    public void OnAppLinkReceived(string url) {
        if (!string.IsNullOrWhiteSpace(url)) {
            // Process with the new model when app is closed or in background
            OnAppLinkRequestReceived(new Uri(url));  
        }
    }

    protected override void OnAppLinkRequestReceived(Uri uri) {
        base.OnAppLinkRequestReceived(uri);
    }


}
