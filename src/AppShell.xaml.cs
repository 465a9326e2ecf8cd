using RalriVel.Services;
using RalriVel.Views;

namespace RalriVel;

/// <summary>
/// Class <see cref="AppShell"/> represents the shell of the application.
/// </summary>
public partial class AppShell : Shell
{
    private readonly INavigationService _navigationService;

    /// <summary>
    /// Initializes a new instance of the <see cref="AppShell"/> class.
    /// </summary>
    /// <param name="navigationService">Navigation service provider.</param>
    public AppShell(INavigationService navigationService)
    {
        _navigationService = navigationService;
        // Routes must be registered before InitializeComponent builds the tab bars, so that any
        // page created by it can already resolve these secondary routes; each name may be
        // registered only once per process.
        InitializeRouting();
        InitializeComponent();
    }

    /// <summary>
    /// Method is called when the handler is changed.
    /// </summary>
    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
        if (Handler is not null)
        {
            // Navigation needs a native handler; it is null before attachment and again after
            // disconnection, so the start screen opens only once the shell is live.
            _navigationService.NavigateTo("//Start");
        }
    }

    /// <summary>
    /// Initializes routing.
    /// </summary>
    private static void InitializeRouting()
    {
        // These pages are pushed on top of the current tab and are not part of either tab bar.
        Routing.RegisterRoute("Registration", typeof(LoginView));
        Routing.RegisterRoute("Help", typeof(HelpView));
        Routing.RegisterRoute("Settings", typeof(SettingsView));
        Routing.RegisterRoute("FindAddress", typeof(FindAddressView));
        Routing.RegisterRoute("Claim", typeof(ClaimView));
        Routing.RegisterRoute("ClaimNew", typeof(ClaimNewView));
        Routing.RegisterRoute("Balance", typeof(BalanceView));
        Routing.RegisterRoute("Pay", typeof(PayView));
        Routing.RegisterRoute("PayLink", typeof(PayLinkView));
        Routing.RegisterRoute("Binding", typeof(CardBindingView));
        Routing.RegisterRoute("SnapshotVideo", typeof(SnapshotVideoView));
        Routing.RegisterRoute("FCMLog", typeof(FCMLogView));
        Routing.RegisterRoute("About", typeof(AboutView));
    }
}
