/*
 * Builds the MAUI app: it sets App as the root, adds the Community Toolkit and registers four
 * fonts under aliases, then fills the dependency container with services, view models and views
 * before Build freezes it. Every service is a singleton shared app-wide. Four view models are
 * singletons and keep state between visits, while the other view models and every view are
 * transient and created anew on each resolve.
 */
using CommunityToolkit.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using RalriVel.Services;
using RalriVel.ViewModels;
using RalriVel.Views;

namespace RalriVel
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();

            builder
                .UseMauiApp<App>()
                .UseMauiCommunityToolkit()
                .ConfigureFonts(fonts =>
                {
                    // The second argument is the alias that XAML FontFamily values must use;
                    // renaming it breaks every style that refers to the old name.
                    fonts.AddFont("MaterialIcons-Regular.ttf", "MaterialIconsRegular");
                    fonts.AddFont("rouble.otf", "Rubl");
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                    fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                });

            // The three registration steps only add descriptors, so their order does not matter,
            // but each must run before Build, after which the service collection can no longer
            // change.
            return builder
                .RegisterAppServices()
                .RegisterViewModels()
                .RegisterViews()
                .Build();
        }

        public static MauiAppBuilder RegisterAppServices(this MauiAppBuilder mauiAppBuilder)
        {
            /* TRANSIENT - каждый раз создает новый объект.
             * SINGLETON - создает объект один единственный раз.
             */
            mauiAppBuilder.Services.AddSingleton<IDBStorage, DBStorage>();
            // Services are resolved lazily when first requested, so their constructor dependencies
            // may be registered in any order; a missing registration fails only at that first
            // resolve.
            mauiAppBuilder.Services.AddSingleton<ISettingsService, SettingsService>();
            mauiAppBuilder.Services.AddSingleton<INavigationService, NavigationService>();
            mauiAppBuilder.Services.AddSingleton<IRequestProvider, RequestProvider>();
            mauiAppBuilder.Services.AddSingleton<IWebService, WebService>();
            mauiAppBuilder.Services.AddSingleton<IVideoService, VideoService>();
            mauiAppBuilder.Services.AddSingleton<IAddressService, AddressService>();
            mauiAppBuilder.Services.AddSingleton<IClaimService, ClaimService>();
            mauiAppBuilder.Services.AddSingleton<INotificationService, NotificationService>();

            return mauiAppBuilder;
        }

        public static MauiAppBuilder RegisterViewModels(this MauiAppBuilder mauiAppBuilder)
        {
            // Singleton view models keep loaded data and bound state for the app's lifetime; if a
            // singleton takes a transient type in its constructor, it keeps the one instance
            // created at its first resolve.
            mauiAppBuilder.Services.AddSingleton<MainViewModel>();
            mauiAppBuilder.Services.AddSingleton<ClaimsViewModel>();
            mauiAppBuilder.Services.AddSingleton<FinanceViewModel>();
            // Transient view models are new on every resolve, so state held in them is not carried
            // over to the next page that asks for one.
            mauiAppBuilder.Services.AddTransient<ProfileViewModel>();
            mauiAppBuilder.Services.AddSingleton<InfoViewModel>();
            mauiAppBuilder.Services.AddTransient<LoginViewModel>();
            mauiAppBuilder.Services.AddTransient<HelpViewModel>();
            mauiAppBuilder.Services.AddTransient<FCMLogViewModel>();
            mauiAppBuilder.Services.AddTransient<SettingsViewModel>();
            mauiAppBuilder.Services.AddTransient<FindAddressViewModel>();
            mauiAppBuilder.Services.AddTransient<ClaimViewModel>();
            mauiAppBuilder.Services.AddTransient<ClaimNewViewModel>();
            mauiAppBuilder.Services.AddTransient<BalanceViewModel>();
            mauiAppBuilder.Services.AddTransient<PayViewModel>();
            mauiAppBuilder.Services.AddTransient<PayLinkViewModel>();
            mauiAppBuilder.Services.AddTransient<CardBindingViewModel>();
            mauiAppBuilder.Services.AddTransient<SnapshotVideoViewModel>();
            mauiAppBuilder.Services.AddTransient<AboutViewModel>();

            return mauiAppBuilder;
        }

        public static MauiAppBuilder RegisterViews(this MauiAppBuilder mauiAppBuilder)
        {
            // Pages are transient, so each navigation gets a new page; a page built on a singleton
            // view model still sees that model's earlier state.
            mauiAppBuilder.Services.AddTransient<StartView>();
            mauiAppBuilder.Services.AddTransient<MainView>();
            mauiAppBuilder.Services.AddTransient<ClaimsView>();
            mauiAppBuilder.Services.AddTransient<ClaimView>();
            mauiAppBuilder.Services.AddTransient<ClaimNewView>();
            mauiAppBuilder.Services.AddTransient<FinanceView>();
            mauiAppBuilder.Services.AddTransient<BalanceView>();
            mauiAppBuilder.Services.AddTransient<PayView>();
            mauiAppBuilder.Services.AddTransient<PayLinkView>();
            mauiAppBuilder.Services.AddTransient<CardBindingView>();
            mauiAppBuilder.Services.AddTransient<ProfileView>();
            mauiAppBuilder.Services.AddTransient<InfoView>();
            mauiAppBuilder.Services.AddTransient<FCMLogView>();
            mauiAppBuilder.Services.AddTransient<LoginView>();
            mauiAppBuilder.Services.AddTransient<HelpView>();
            mauiAppBuilder.Services.AddTransient<SettingsView>();
            mauiAppBuilder.Services.AddTransient<FindAddressView>();
            mauiAppBuilder.Services.AddTransient<SnapshotVideoView>();
            mauiAppBuilder.Services.AddTransient<AboutView>();

            return mauiAppBuilder;
        }
    }
}
