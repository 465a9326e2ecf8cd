using System.IO.IsolatedStorage;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using Android.StandIn;
using RalriVel.Controls;
using RalriVel.Models;
using RalriVel.Services;
using RalriVel.ViewModels;
using RalriVel.Views;

namespace RalriVel.Tests;

/// <summary>
/// Profile, Settings, More (Help, About), the app's lifecycle and the legacy import.
/// </summary>
public class ProfileSettingsTests
{
    /// <summary>
    /// Finds the MenuRowView with this exact Title, takes its inner view named "button" and sends
    /// it a click, all on the UI thread. Ui.Find uses First, so if no row has the title the test
    /// throws here rather than at a later wait.
    /// </summary>
    private static void Tap(Page page, string menuTitle)
        => AppRun.OnUi(() => page.Find<MenuRowView>(m => m.Title == menuTitle).FindByName<Button>("button").SendClicked());

    [Fact]
    public void ProfileShowsThePhoneAndOpensRegistrationAndSettings()
    {
        using var run = AppRun.Start();
        run.WaitForRoute("//Login");
        // SignIn takes the ten-digit number, while the Phone property holds it with the leading 7
        // added.
        run.SignIn("9001234567");
        run.GoTo("//Profile");
        Assert.Equal("79001234567", run.PageModel<ProfileViewModel>().Phone);

        Tap(run.Page!, "Регистрация");
        run.WaitForRoute("//Profile/Registration");
        Assert.IsType<LoginView>(run.Page);
        // Back from the registration page must return to the Profile route, not stay on the Login
        // view it reuses.
        AppRun.OnUi(() => run.PageModel<LoginViewModel>().BackCommand.Execute(null));
        run.WaitForRoute("//Profile");

        Tap(run.Page!, "Настройки");
        run.WaitForRoute("//Profile/Settings");
        Assert.IsType<SettingsView>(run.Page);
    }

    [Fact]
    public void SigningInAnotherPhoneDropsThePreviousPhonesData()
    {
        using var run = AppRun.Start();
        run.WaitForRoute("//Login");
        run.SignIn("9001234567");
        // The storage is read directly, so the checks see what the app persisted rather than what
        // a page shows.
        var storage = run.Get<ISettingsService>().Storage;
        run.GoTo("//Claims");
        // At least five claims must be stored for the first phone; without them, the later All
        // check would also pass on an empty list.
        AppRun.WaitFor(() => storage.GetRecordList<Claim, int>(c => c.Id).Count >= 5, "the claims stored");
        Assert.Contains("ул. Лесная", storage.GetProperty(2).StringValue);

        // The same calls the Login page makes, for the second phone.
        Assert.Equal(WebResult.OK, run.SignInByCalls("79007654321"));

        // The switch to another phone clears property 2 to an empty string at once, before any
        // sync runs.
        Assert.Equal(string.Empty, storage.GetProperty(2).StringValue);
        AppRun.OnUi(() => run.PageModel<ClaimsViewModel>().SyncCommand.Execute(null));
        // (The second phone may have claims of its own on the server, made by other tests.)
        AppRun.WaitFor(() => storage.GetRecordList<Claim, int>(c => c.Id).All(c => c.AddressId == 201), "the old phone's claims dropped");
        run.GoTo("//Main");
        var tree = run.PageModel<MainViewModel>();
        // Exactly one row with NumSelector 0, and 201 as the first row's Id, show the tree was
        // rebuilt for the new phone.
        AppRun.WaitFor(() => tree.Tree.Count(h => h.NumSelector == 0) == 1 && tree.Tree[0].Id == 201, "the new phone's address");
    }

    [Fact]
    public void SettingsAreKeptAndTheThemeApplied()
    {
        // Declared outside the using block so the second run can start over the same data folder.
        string appData;
        using (var run = AppRun.Start())
        {
            appData = run.AppData;
            run.WaitForRoute("//Login");
            run.SignIn("9007654321");
            run.GoTo("//Profile");
            Tap(run.Page!, "Настройки");
            run.WaitForRoute("//Profile/Settings");
            // The pickers are taken in visual-tree order: index 0 sets the resolution and index 1
            // the theme, as the values read back after the restart show.
            var pickers = AppRun.OnUi(() => run.Page!.GetVisualTreeDescendants().OfType<Picker>().ToList());

            AppRun.OnUi(() => pickers[1].SelectedIndex = 0);
            AppRun.WaitFor(() => Application.Current!.UserAppTheme == AppTheme.Dark, "the dark theme");
            AppRun.OnUi(() => pickers[1].SelectedIndex = 2);
            AppRun.WaitFor(() => Application.Current!.RequestedTheme == AppTheme.Light, "the system's (light) theme");
            // The system's theme is followed when it changes, either way.
            try
            {
                // Phone is set through its type, so the finally block puts the theme back to Light
                // even when the wait times out, and later tests see the usual theme.
                Phone.SystemTheme = AppTheme.Dark;
                AppRun.WaitFor(() => Application.Current!.RequestedTheme == AppTheme.Dark, "the system's dark theme");
            }
            finally
            {
                Phone.SystemTheme = AppTheme.Light;
            }
            // After the reset the app must follow back to Light with no picker change.
            AppRun.WaitFor(() => Application.Current!.RequestedTheme == AppTheme.Light, "the system's light theme again");
            AppRun.OnUi(() => pickers[1].SelectedIndex = 0);
            // ExtraLarge is set by its enum value, which the restarted settings read back as
            // Resolution 3.
            AppRun.OnUi(() => pickers[0].SelectedIndex = (int)VideoResolution.ExtraLarge);
            // The page's first Switch is turned off; the restart reads it back as AutoRefresh
            // false.
            AppRun.OnUi(() => run.Page!.Find<Switch>().IsToggled = false);

            // The chosen resolution reaches the camera.
            run.GoTo("//Main");
            var tree = run.PageModel<MainViewModel>();
            var row = AppRun.OnUi(() => tree.Tree.First(h => h.NumSelector == 2));
            // Scrolling the NumSelector 2 row into view is what the snapshot wait relies on.
            AppRun.OnUi(() => tree.ScrolledTo(null, 0, 2));
            AppRun.WaitFor(() => row.Snapshot.Image is not null && !row.Snapshot.IsLoading, "the snapshot");
            Assert.Contains("1280x720", Encoding.ASCII.GetString(row.Snapshot.Image, 0, row.Snapshot.Length));
        }

        using var next = AppRun.Start(appData);
        next.WaitForRoute("//Main");
        Assert.Equal(AppTheme.Dark, AppRun.OnUi(() => Application.Current!.UserAppTheme));
        var state = next.Get<ISettingsService>().State;
        // Compares the three saved values as one tuple: the theme name, resolution 3 and auto
        // refresh off.
        Assert.Equal(("Dark", 3, false), (state.CurrentTheme, state.Resolution, state.AutoRefresh));
    }

    [Fact]
    public void HelpOpensTheVideoAndTheLinksThePhoneCanOpen()
    {
        using var run = AppRun.Start();
        run.WaitForRoute("//Login");
        run.SignIn("9007654321");
        run.GoTo("//Info");
        Tap(run.Page!, "Справка");
        run.WaitForRoute("//Info/Help");
        var help = run.PageModel<HelpViewModel>();
        // Cleared so the count below covers only this test's opens.
        Phone.Opened.Clear();

        AppRun.OnUi(() => help.VideoCommand.Execute(null));
        // Every link on the page, as tapped: labels and the phone number's span.
        var taps = AppRun.OnUi(() => run.Page!.GetVisualTreeDescendants().OfType<Label>()
            .SelectMany(l => l.GestureRecognizers.Concat(l.FormattedText?.Spans.SelectMany(s => s.GestureRecognizers) ?? []))
            .OfType<TapGestureRecognizer>().Where(t => t.CommandParameter is string).ToList());
        // Each recognizer's command runs with its own string parameter, as a tap on that label or
        // span would.
        foreach (var tap in taps)
            AppRun.OnUi(() => tap.Command.Execute(tap.CommandParameter));
        // The skype: link must not reach Opened; the expected list below has no such entry.
        AppRun.OnUi(() => help.TapCommand.Execute("skype:support"));

        AppRun.WaitFor(() => Phone.Opened.Count == 4, "the video and the links");
        // The pause gives any extra open time to show up, so the exact list comparison can catch
        // it.
        Thread.Sleep(300);
        // Order sorts the opened links, so the check does not depend on the order the taps finish
        // in.
        Assert.Equal(["https://www.helpdesk.example", help.ViewURL, "mailto:info@helpdesk.example", "tel:+70000000000"], Phone.Opened.Order());
    }

    [Fact]
    public void AboutAsksForACodeAfterSevenTapsAndAWrongOneChangesNothing()
    {
        using var run = AppRun.Start();
        run.WaitForRoute("//Login");
        run.SignIn("9007654321");
        run.GoTo("//Info");
        Tap(run.Page!, "О программе");
        run.WaitForRoute("//Info/About");
        var about = run.PageModel<AboutViewModel>();
        Phone.Dialogs.Clear();

        // A single answer is queued; it answers the first prompt with a wrong code.
        Phone.QueueAnswer("12345");
        for (int i = 0; i < 7; i++)
            AppRun.OnUi(() => about.VersionTapCommand.Execute(null));
        AppRun.WaitFor(() => !Phone.Dialogs.IsEmpty, "the code prompt");
        // Seven more taps raise the prompt again; with no answer left, it is cancelled.
        for (int i = 0; i < 7; i++)
            AppRun.OnUi(() => about.VersionTapCommand.Execute(null));
        AppRun.WaitFor(() => Phone.Dialogs.Count == 2, "the prompt again, cancelled");

        // The pause lets any navigation from the wrong code happen before the route and IsTesting
        // are checked.
        Thread.Sleep(500);
        Assert.Equal("//Info/About", run.Route);
        Assert.False(about.IsTesting);
        Assert.Equal("Переподключение: Введите код", Phone.Dialogs.First());
    }

    [Fact]
    public void SleepSavesTheTabAndStateForTheNextStart()
    {
        string appData;
        // Disposing the run sends the app to sleep, which saves the tab and the tree state.
        using (var run = AppRun.Start())
        {
            appData = run.AppData;
            run.WaitForRoute("//Login");
            run.SignIn("9007654321");
            // The Main view model is touched while Main is still shown, so the saved state
            // includes its tree with address 201.
            run.PageModel<MainViewModel>();
            run.GoTo("//Finance");
        }

        // A new SettingsService over a new DBStorage reads the saved state straight from storage,
        // outside any run.
        var saved = AppRun.OnUi(() => new SettingsService(new DBStorage()).State);
        Assert.Equal("//Finance", saved.CurrentForm);
        Assert.Equal([201], saved.MainViewState.OpenedTree.Select(h => h.Id));

        using var next = AppRun.Start(appData);
        next.WaitForRoute("//Finance");
        next.GoTo("//Main");
        var tree = next.PageModel<MainViewModel>();
        // The first row comes back expanded from the saved OpenedTree.
        Assert.True(AppRun.OnUi(() => tree.Tree[0].IsExpanded));
    }

    [Fact]
    public void FirstStartImportsTheOldAppsProperties()
    {
        var appData = Directory.CreateTempSubdirectory("ralrivel-").FullName;
        // Uses the old app's keys and value types: strings, a long tick count, integers and a
        // bool.
        var old = new Dictionary<string, object>
        {
            ["phone_number"] = "79005550000",
            ["refresh_token"] = "old-refresh",
            ["token_expires"] = 638000000000000000L,
            ["current_form"] = "//Claims",
            ["resolution"] = 0,
            ["video_rate"] = 5,
            ["auto_refresh"] = false,
        };
        static void Write(Stream stream, Dictionary<string, object> properties)
        {
            // DataContractSerializer writes the dictionary in the binary XML format through this
            // writer.
            using var writer = XmlDictionaryWriter.CreateBinaryWriter(stream);
            new DataContractSerializer(typeof(Dictionary<string, object>)).WriteObject(writer, properties);
        }
        // The old app kept its store in isolated storage; one in the app data folder is not read.
        using (var stream = File.Create(Path.Combine(appData, "PropertyStore.forms")))
            Write(stream, new() { ["phone_number"] = "79001234567" });
        // The store belongs to the application, not to a run, so the file is deleted in finally to
        // keep it out of later first starts.
        using var store = IsolatedStorageFile.GetUserStoreForApplication();
        try
        {
            using (var stream = store.CreateFile("PropertyStore.forms"))
                Write(stream, old);

            using var run = AppRun.Start(appData);

            var settings = run.Get<ISettingsService>();
            // TokenExpires.Ticks must equal the stored long, so the number is taken as ticks.
            Assert.Equal(("79005550000", "old-refresh", 638000000000000000L), (settings.PhoneNumber, settings.RefreshToken, settings.TokenExpires.Ticks));
            Assert.Equal(("//Claims", 0, 5, false), (settings.State.CurrentForm, settings.State.Resolution, settings.State.VideoRate, settings.State.AutoRefresh));
            // The imported phone is written into preferences.json in the new app data folder.
            Assert.Contains("79005550000", File.ReadAllText(Path.Combine(appData, "preferences.json")));
        }
        finally
        {
            store.DeleteFile("PropertyStore.forms");
        }
    }
}
