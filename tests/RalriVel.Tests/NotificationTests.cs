/*
 * Tests the notification log, FCM token and message handling in FirebaseService, and taps on
 * posted notifications. Notifications are added on the test server over HTTP, then pushed as
 * RemoteMessage data under egds keys built to match, so the log, the settings storage and
 * NotificationManager.Instance's active notifications can all be checked against the same id. Log
 * state is reduced to strings (ids newest first, "^" on a day's first item) and to stored id
 * lists, so one assertion covers order, grouping and persistence. Checks that something never
 * happens rest on short fixed sleeps, as there is nothing to wait for.
 */
using System.Text.Json;
using Firebase.Messaging;
using RalriVel.Models;
using RalriVel.Platforms.Android;
using RalriVel.Services;
using RalriVel.ViewModels;
using Manager = Android.App.NotificationManager;

namespace RalriVel.Tests;

/// <summary>
/// The notifications log, push messages through FirebaseService and tapping a posted notification.
/// </summary>
public class NotificationTests
{
    /// <summary>
    /// Opens the log from the Info page's button; with filled false it returns without waiting for
    /// items, for a log that is meant to stay empty.
    /// </summary>
    private static FCMLogViewModel OpenLog(AppRun run, bool filled = true)
    {
        run.GoTo("//Info");
        run.Page!.Find<Button>(b => b.CommandParameter as string == "FCMLog").Click();
        run.WaitForRoute("//Info/FCMLog");
        var vm = run.PageModel<FCMLogViewModel>();
        AppRun.WaitFor(() => !filled || vm.Messages.Count > 0, "the log");
        return vm;
    }

    /// <summary>The log as shown: ids newest first, "^" where a day's header is.</summary>
    private static string Ids(FCMLogViewModel vm)
        => AppRun.OnUi(() => string.Join(",", vm.Messages.Select(m => (m.IsHeader ? "^" : "") + m.Id)));

    /// <summary>
    /// Ids of the stored log records; the tests compare them with ascending lists.
    /// </summary>
    private static IEnumerable<int> Stored(AppRun run)
        => run.Get<ISettingsService>().Storage.GetRecordList<FCMLog, int>(c => c.Id).Select(c => c.Id);

    /// <summary>A notification the server logs for the phone (before it would push it).</summary>
    private static (int Id, long Ticks) ServerAdds(string title, bool high = false)
    {
        // Posts the notification as a form to the phone's endpoint; the answer's Id and
        // CreatedTicks let a test push a message matching what the server holds.
        using var http = new HttpClient();
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["title"] = title, ["body"] = "b", ["high"] = high ? "true" : "false" });
        var answer = http.PostAsync(TestServer.Url + "/standin/phones/79001234567/notifications", form).Result.EnsureSuccessStatusCode();
        var json = JsonDocument.Parse(answer.Content.ReadAsStringAsync().Result).RootElement;
        return (json.GetProperty("Id").GetInt32(), json.GetProperty("CreatedTicks").GetInt64());
    }

    /// <summary>
    /// Priority is sent as "high" or "normal" and the creation time as UTC ticks in text.
    /// </summary>
    private static Dictionary<string, string> Egds(int id, bool high, long ticks)
        => new() { ["egdsid"] = id.ToString(), ["egdspriority"] = high ? "high" : "normal", ["egdscreated"] = ticks.ToString() };

    /// <summary>
    /// A null title leaves out the notification part, so only the data map arrives.
    /// </summary>
    private static void Push(Dictionary<string, string> data, string? title = "Сообщение", string body = "Текст")
        => new FirebaseService().OnMessageReceived(new RemoteMessage(data, title is null ? null : new RemoteMessage.Notification(title, body)));

    /// <summary>
    /// A posted notification's key is the message id.
    /// </summary>
    private static void WaitPosted(int id) => AppRun.WaitFor(() => Manager.Instance.ActiveNotifications.ContainsKey(id), $"notification {id}");

    /// <summary>Newest first; a header starts each local day.</summary>
    private static void AssertGroupedByDay(FCMLogViewModel vm) => AppRun.OnUi(() =>
    {
        // Ids must fall strictly in descending order, and an item is a header exactly when it is
        // first or its local date differs from the item before it.
        var items = vm.Messages.ToList();
        Assert.Equal(items.Select(m => m.Id).OrderDescending(), items.Select(m => m.Id));
        Assert.Equal(items.Select((m, i) => i == 0 || m.CreatedLocalDate != items[i - 1].CreatedLocalDate), items.Select(m => m.IsHeader));
    });

    [Fact]
    public void LogShowsTheServersNotificationsByDayAndSyncs()
    {
        using var run = AppRun.Start();
        run.WaitForRoute("//Login");
        run.SignIn("9001234567");

        // The seed's three, on three days (other tests may have added newer ones on the server).
        var vm = OpenLog(run);
        // EndsWith allows newer server entries in front; with none, the log reads
        // "^803,^802,^801", which still matches.
        Assert.EndsWith("803,^802,^801", Ids(vm));
        AssertGroupedByDay(vm);
        Assert.True(AppRun.OnUi(() => vm.Messages.Single(m => m.Id == 802).HighPriority));
        // The stored records match the shown ones, sorted.
        Assert.Equal(AppRun.OnUi(() => vm.Messages.Select(m => m.Id).Order().ToList()), Stored(run));

        var count = vm.Messages.Count;
        var (id, _) = ServerAdds("Новое");
        // After the sync the new notification has the highest id, so it is shown first.
        AppRun.OnUi(() => vm.SyncCommand.Execute(null));
        AppRun.WaitFor(() => vm.Messages.Count == count + 1, "the new notification");
        Assert.Equal((id, "Новое"), (vm.Messages[0].Id, vm.Messages[0].Title));
        AssertGroupedByDay(vm);
        Assert.Contains(id, Stored(run));
    }

    [Fact]
    public void PushedTokenAndMessageAreSyncedLoggedAndPosted()
    {
        using var run = AppRun.Start();
        run.WaitForRoute("//Login");
        run.SignIn("9001234567");
        var vm = OpenLog(run);
        var settings = run.Get<ISettingsService>();
        var firebase = new FirebaseService();

        firebase.OnNewToken("token-1");
        // The second token's upload leaves the first as the server's old token, and the preference
        // holds the latest.
        AppRun.WaitFor(() => settings.FCMSendedToken == "token-1", "the token sent");
        firebase.OnNewToken("token-2");
        AppRun.WaitFor(() => settings.FCMSendedToken == "token-2", "the new token sent");
        Assert.Equal("token-2", TestServer.Get("/standin/fcm/79001234567"));
        Assert.Equal("token-1", TestServer.Get("/standin/fcm/79001234567/old"));
        Assert.Equal("token-2", Preferences.Default.Get("fcm_token", ""));

        var count = vm.Messages.Count;
        var (id, ticks) = ServerAdds("Срочно", high: true);
        // A high priority push is logged first, stored and posted on the "Important" channel.
        Push(Egds(id, true, ticks), "Срочно", "Ворота закрыты");
        AppRun.WaitFor(() => vm.Messages.Count == count + 1, "the pushed message in the log");
        Assert.Equal((id, "Срочно", true), (vm.Messages[0].Id, vm.Messages[0].Title, vm.Messages[0].HighPriority));
        // The creation time is the pushed UTC ticks converted to local time.
        Assert.Equal(new DateTime(ticks, DateTimeKind.Utc).ToLocalTime(), vm.Messages[0].CreatedLocal);
        Assert.Contains(id, Stored(run));
        WaitPosted(id);
        var posted = Manager.Instance.ActiveNotifications[id];
        Assert.Equal(("Important", "Срочно", "Ворота закрыты"), (posted.ChannelId, posted.Title, posted.Text));
        // The tap intent carries the message id as a string, which ties a tap to its own message.
        Assert.Equal(id.ToString(), posted.ContentIntent!.Intent.Extras!.GetString("MidaroMsgId"));

        // Messages the phone missed: the log is synced with the server.
        var (missed, _) = ServerAdds("Пропущенное");
        // Missed messages trigger a sync with the server, which brings in the notification added
        // meanwhile.
        firebase.OnDeletedMessages();
        AppRun.WaitFor(() => vm.Messages.Count == count + 2, "the missed notification");
        Assert.Equal(missed, vm.Messages[0].Id);
    }

    [Fact]
    public void TappingANotificationOpensTheLog()
    {
        using var run = AppRun.Start();
        run.WaitForRoute("//Login");

        // On Login (as on Pay, Registration or the log) a tap only clears the notification.
        Push(Egds(901, false, DateTime.UtcNow.Ticks));
        WaitPosted(901);
        Assert.True(Manager.Instance.Tap(901));
        AppRun.WaitFor(() => !Manager.Instance.ActiveNotifications.ContainsKey(901), "the tapped notification cleared");
        // No event marks a navigation that doesn't happen, so a fixed pause comes before the route
        // check.
        Thread.Sleep(500);
        Assert.Equal("//Login", run.Route);

        run.SignIn("9001234567");
        Push(Egds(902, false, DateTime.UtcNow.Ticks));
        WaitPosted(902);
        Push(Egds(903, false, DateTime.UtcNow.Ticks));
        WaitPosted(903);
        // Each posted notification opens with its own message: the later one is tapped, the
        // earlier one stays.
        Manager.Instance.Tap(903);
        run.WaitForRoute("//Info/FCMLog");
        AppRun.WaitFor(() => !Manager.Instance.ActiveNotifications.ContainsKey(903), "the tapped notification cleared");
        Assert.True(Manager.Instance.ActiveNotifications.ContainsKey(902));
        Manager.Instance.Tap(902);
        AppRun.WaitFor(() => !Manager.Instance.ActiveNotifications.ContainsKey(902), "the other notification cleared");
    }

    [Fact]
    public void MessagesNeedEveryKeyAndUpdateOrInsertById()
    {
        using var run = AppRun.Start();
        run.WaitForRoute("//Login");
        run.SignIn("9007654321");
        var vm = OpenLog(run);
        var shown = AppRun.OnUi(() => vm.Messages.Single(m => m.Id == 804));
        var changed = new List<string?>();
        // Property change events show whether item 804 is updated in place rather than replaced.
        shown.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        var ticks = shown.Created.Ticks;

        // Four broken pushes: no creation time, no priority, no notification part and an id that
        // isn't a number. None of them may be logged or posted.
        var noCreated = Egds(911, false, ticks);
        noCreated.Remove("egdscreated");
        var noPriority = Egds(912, false, ticks);
        noPriority.Remove("egdspriority");
        Push(noCreated);
        Push(noPriority);
        Push(Egds(913, false, ticks), title: null);
        Push(new(Egds(914, false, ticks)) { ["egdsid"] = "9x14" });

        // The same id 804 updates the shown item's title and priority; 800 a day earlier and 850
        // now are inserted on days of their own.
        Push(Egds(804, true, ticks), "Добро пожаловать!");
        Push(Egds(800, false, ticks - TimeSpan.TicksPerDay));
        Push(Egds(850, false, DateTime.UtcNow.Ticks));
        AppRun.WaitFor(() => vm.Messages.Count == 3 && changed.Contains(nameof(FCMLogItem.Title)), "the update and the inserts");
        Assert.Equal("^850,^804,^800", Ids(vm));
        Assert.Equal(("Добро пожаловать!", true), (shown.Title, shown.HighPriority));
        var stored = run.Get<ISettingsService>().Storage.GetRecord<FCMLog>(804)!;
        Assert.Equal(("Добро пожаловать!", true), (stored.Title, stored.HighPriority));
        WaitPosted(800);
        // A normal priority message goes to the "General" channel.
        Assert.Equal("General", Manager.Instance.ActiveNotifications[800].ChannelId);

        // Gives the broken pushes time to show up before checking that they never did.
        Thread.Sleep(300);
        Assert.Equal([800, 804, 850], Stored(run));
        Assert.DoesNotContain(Manager.Instance.ActiveNotifications.Keys, id => id is >= 911 and <= 914);
    }

    [Fact]
    public void SigningInWithAnotherPhoneClearsTheLog()
    {
        // The first run is ended by the system without going to sleep, so no pause between code
        // requests is kept.
        var first = AppRun.Start();
        first.WaitForRoute("//Login");
        first.SignIn("9001234567");
        OpenLog(first);

        // The second run reuses the first run's app data, so it starts signed in on //Main with
        // the stored log.
        using var run = AppRun.Start(first.AppData);
        run.WaitForRoute("//Main");
        Assert.Contains(801, Stored(run));
        run.GoTo("//Profile");
        run.Page!.Find<Button>(b => b.CommandParameter as string == "Registration").Click();
        run.WaitForRoute("//Profile/Registration");

        // The new phone's sync fails: the previous phone's log is gone all the same.
        TestServer.Post("/standin/phones/79007654321/block");
        FCMLogViewModel vm;
        try
        {
            run.SignIn("9007654321", "//Profile");
            vm = OpenLog(run, filled: false);
            AppRun.WaitFor(() => vm.AlertMessage is not null, "the sync error");
            // The old phone's log is cleared from both the view and storage even though the sync
            // failed.
            Assert.Equal("", Ids(vm));
            Assert.Empty(Stored(run));

            // A message pushed meanwhile is logged all the same.
            Push(Egds(905, false, DateTime.UtcNow.Ticks));
            AppRun.WaitFor(() => Ids(vm) == "^905", "the pushed message in the log");
            Assert.Equal([905], Stored(run));
        }
        finally
        {
            TestServer.Post("/standin/phones/79007654321/unblock");
        }

        // Back to the first phone (the calls the Login page makes): its log is back, though the
        // server answers as it did before.
        Assert.Equal(WebResult.OK, run.SignInByCalls("79001234567"));
        AppRun.OnUi(() => vm.SyncCommand.Execute(null));
        AppRun.WaitFor(() => vm.Messages.Any(m => m.Id == 801), "the first phone's log");
        Assert.Contains(801, Stored(run));

        // Switching to the second phone again leaves only its own 804 in the log and in storage.
        Assert.Equal(WebResult.OK, run.SignInByCalls("79007654321"));
        AppRun.OnUi(() => vm.SyncCommand.Execute(null));
        AppRun.WaitFor(() => vm.Messages.Count == 1, "the new phone's log");
        Assert.Equal("^804", Ids(vm));
        Assert.Equal([804], Stored(run));
    }
}
