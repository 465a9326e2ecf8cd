/*
 * Checks where the app lands at start: Login on a fresh install, the saved tab after a signed-in
 * restart, and Main when the saved route is not one of the app's tabs. Also resolves every
 * concrete Page type except Shell from the app's services, which loads its XAML.
 */
using RalriVel.Services;
using RalriVel.Views;

namespace RalriVel.Tests;

public class StartTests
{
    [Fact]
    public void FreshInstallShowsStartThenLogin()
    {
        using var run = AppRun.Start();

        run.WaitForRoute("//Login");
        Assert.IsType<LoginView>(run.Page);
    }

    [Fact]
    public void SignedInStartReturnsToTheSavedTab()
    {
        string appData;
        using (var first = AppRun.Start())
        {
            appData = first.AppData;
            first.WaitForRoute("//Login");
            first.SignIn("9005550000");
            first.GoTo("//Claims");
        }

        // The second run is ended by the system without going to sleep.
        var second = AppRun.Start(appData);
        // The second run was never put to sleep, yet it lands on the tab saved by the first run.
        second.WaitForRoute("//Claims");
        Assert.IsType<ClaimsView>(second.Page);

        // A saved tab the app no longer has opens the barriers.
        var settings = second.Get<ISettingsService>();
        // //Garage is not a tab, so the next start falls back to Main.
        settings.State.CurrentForm = "//Garage";
        settings.SaveState();

        using var third = AppRun.Start(appData);
        third.WaitForRoute("//Main");
    }

    [Fact]
    public void EveryPageLoadsItsXamlAndResources()
    {
        using var run = AppRun.Start();
        run.WaitForRoute("//Login");

        var pages = typeof(App).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(Page)) && !t.IsAbstract && !t.IsSubclassOf(typeof(Shell)))
            .ToList();
        // The count is fixed, so adding or removing a page means changing it.
        Assert.Equal(19, pages.Count);
        foreach (var type in pages)
            Assert.IsAssignableFrom<Page>(AppRun.OnUi(() => run.Application.Services.GetService(type)));
    }
}
