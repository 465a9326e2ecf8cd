/*
 * Drives the claims tab. Tests sign in, open //Claims and act through the list, finder, new-claim
 * and details page models. Each checks what is shown and what the local record store keeps. Dialog
 * answers come from a queue filled before the action, and SMS text, clipboard text and opened
 * links are read back afterwards. Two DispatchProxy fakes replace the web and navigation services
 * so that ClaimService timing messages and ClaimNewViewModel plate rules can be checked without
 * the test server.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using Android.StandIn;
using RalriVel.Controls;
using RalriVel.Messages;
using RalriVel.Models;
using RalriVel.Services;
using RalriVel.ViewModels;

namespace RalriVel.Tests;

/// <summary>
/// The claims tab: the list, new claims, details with cancel, repeat and share, and the rules
/// they rest on.
/// </summary>
public class ClaimTests
{
    /// <summary>
    /// A claim of zero skips the wait for a known claim id.
    /// </summary>
    private static ClaimsViewModel ClaimsTab(AppRun run, string phone, int claim = 0)
    {
        run.WaitForRoute("//Login");
        run.SignIn(phone);
        run.GoTo("//Claims");
        var vm = run.PageModel<ClaimsViewModel>();
        if (claim > 0)
            AppRun.WaitFor(() => vm.Claims.Any(c => c.Id == claim), $"claim {claim} in the list");
        return vm;
    }

    private static ClaimItem Row(ClaimsViewModel vm, int id) => AppRun.OnUi(() => vm.Claims.First(c => c.Id == id));

    /// <summary>
    /// The first non-header row, which is the newest claim, or null when the list has no claims.
    /// </summary>
    private static ClaimItem? Top(ClaimsViewModel vm) => AppRun.OnUi(() => vm.Claims.FirstOrDefault(c => !c.IsHeader));

    /// <summary>
    /// Waits until the top claim's id is greater than after, since new claims are expected to get
    /// larger ids.
    /// </summary>
    private static ClaimItem NewTop(ClaimsViewModel vm, int after)
    {
        AppRun.WaitFor(() => Top(vm)?.Id > after, "the new claim at the top");
        return Top(vm)!;
    }

    /// <summary>
    /// Create, then the address on FindAddress; returns the addresses it offered.
    /// </summary>
    private static List<int> ChooseAddress(AppRun run, ClaimsViewModel vm, int addressId)
    {
        AppRun.OnUi(() => vm.CreateCommand.Execute(null));
        run.WaitForRoute("//Claims/FindAddress");
        var find = run.PageModel<FindAddressViewModel>();
        // The offered ids are read before selecting, so tests can check which addresses take
        // claims and in what order.
        var offered = AppRun.OnUi(() => find.SourceList.Select(a => a.Id).ToList());
        AppRun.OnUi(() => find.SelectAddressCommand.Execute(find.SourceList.First(a => a.Id == addressId)));
        return offered;
    }

    /// <summary>
    /// The details page must get the same ClaimItem object as the list row.
    /// </summary>
    private static ClaimViewModel Open(AppRun run, ClaimsViewModel vm, int id)
    {
        var item = Row(vm, id);
        AppRun.OnUi(() => vm.OpenCommand.Execute(item));
        run.WaitForRoute("//Claims/Claim");
        var details = run.PageModel<ClaimViewModel>();
        Assert.Same(item, details.Claim);
        return details;
    }

    /// <summary>
    /// Reads every stored claim from the local store. The tests expect them in ascending id order.
    /// </summary>
    private static List<Claim> Stored(AppRun run) => run.Get<ISettingsService>().Storage.GetRecordList<Claim, int>(c => c.Id);

    [Fact]
    public void ListShowsTheServersClaimsByDayNewestFirst()
    {
        using var run = AppRun.Start();
        var vm = ClaimsTab(run, "9001234567", 401);

        var rows = AppRun.OnUi(() => vm.Claims.ToList());
        var claims = rows.Where(c => !c.IsHeader).ToList();
        // Claim rows come in descending id order.
        Assert.Equal(claims.Select(c => c.Id).OrderDescending(), claims.Select(c => c.Id));
        var days = new List<string>();
        // Builds the expected layout: a date header before the first claim and wherever a claim's
        // date differs from the previous one.
        foreach (var c in claims)
        {
            if (days.Count == 0 || claims[claims.IndexOf(c) - 1].CreateDate != c.CreateDate)
                days.Add($"[{c.CreateDate:d}]");
            days.Add(c.Id.ToString());
        }
        Assert.Equal(days, rows.Select(c => c.IsHeader ? $"[{c.CreateDate:d}]" : c.Id.ToString()));
        // Claims 401 to 405 cover five different states in turn.
        Assert.Equal([ClaimState.OutOfTime, ClaimState.Archive, ClaimState.Cancelled, ClaimState.Active, ClaimState.Waiting],
            Enumerable.Range(401, 5).Select(id => Row(vm, id).State));
        Assert.Equal(claims.Select(c => c.Id).Order(), Stored(run).Select(c => c.Id));

        // Each row, header or claim in any state, is drawn as the list's template makes it.
        var template = run.Page!.Find<CollectionView>().ItemTemplate;
        AppRun.OnUi(() =>
        {
            foreach (var item in rows)
            {
                var row = (ClaimRowView)template.CreateContent();
                row.BindingContext = item;
                Assert.Equal(ClaimRowView.ClaimRowHeight, row.HeightRequest);
                // Draws each row's single GraphicsView on a test canvas 392 wide, so a drawing
                // failure in any state fails the test.
                row.GetVisualTreeDescendants().OfType<GraphicsView>().Single().Drawable
                    .Draw(new Microsoft.Maui.Graphics.StandInCanvas(), new RectF(0, 0, 392, (float)row.HeightRequest));
            }
        });
        Assert.True(ClaimRowView.ClaimRowHeight > 49);
    }

    [Fact]
    public void PinClaimIsCreatedAtOnceAndACommentIsAskedFor()
    {
        using var run = AppRun.Start();
        var vm = ClaimsTab(run, "9001234567", 401);
        var alerts = new ConcurrentQueue<string>();
        // Alerts are queued as they change, so a later message cannot hide an earlier one.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.AlertMessage)) alerts.Enqueue(vm.AlertMessage); };

        // Addresses are offered in the order 103, 102, 101. Choosing 101 creates a PIN claim with
        // no further page.
        Assert.Equal([103, 102, 101], ChooseAddress(run, vm, 101));
        run.WaitForRoute("//Claims");
        var pin = NewTop(vm, Top(vm)!.Id);
        Assert.Equal((101, ClaimSubtype.Pin, ClaimState.Active), (pin.AddressId, pin.Subtype, pin.State));
        // The PIN is six digits.
        Assert.Matches("^[0-9]{6}$", pin.Pin);

        // Too short a comment is asked for again; the address activates claims 120 minutes later.
        Phone.QueueAnswer("Гости");
        Phone.QueueAnswer("Гости к 18:00");
        ChooseAddress(run, vm, 102);
        var comment = NewTop(vm, pin.Id);
        Assert.Equal((102, "Гости к 18:00", ClaimState.Waiting), (comment.AddressId, comment.Notes, comment.State));
        // "Гости" is too short, so the dialog is asked again with the error, and the second answer
        // becomes the notes.
        Assert.Contains("Обязательный комментарий: Слишком короткий комментарий! Не менее 6 симв.", Phone.Dialogs);
        AppRun.WaitFor(() => alerts.Contains("Заявка создана, но будет активирована через 1ч. 59мин."), "the delay message");
        // LastAddresses lists the chosen addresses, most recent first.
        Assert.Equal([102, 101], run.Get<ISettingsService>().State.ClaimsViewState.LastAddresses);

        // A claim asked for while the list syncs is made once the sync is done, so the synced list
        // keeps it.
        var claims = run.Get<IClaimService>();
        var done = new ConcurrentQueue<string>();
        // The sync handler sleeps one second before recording. If the claim were made without
        // waiting for the sync, "new" would be recorded first.
        WeakReferenceMessenger.Default.Register<ConcurrentQueue<string>, ClaimSyncCompleted>(done, (r, m) => { Thread.Sleep(1000); r.Enqueue("sync"); });
        WeakReferenceMessenger.Default.Register<ConcurrentQueue<string>, ClaimNewCompleted>(done, (r, m) => r.Enqueue("new"));
        // Starts a forced sync and asks for a claim at once, while the sync is still running.
        claims.CheckSync(forceQuery: true);
        claims.CreateClaim(101, ClaimSubtype.Pin, "");
        AppRun.WaitFor(() => done.Contains("sync") && done.Contains("new"), "the sync and the new claim");
        Assert.Equal("sync", done.First());
        var made = NewTop(vm, comment.Id);
        // A non-forced CheckSync returns the current list, which must include the new claim.
        Assert.Contains(made.Id, claims.CheckSync().SortedList.Select(c => c.Id));
        // Drops both handlers so they do not fire on later messages in this run.
        WeakReferenceMessenger.Default.UnregisterAll(done);
    }

    [Fact]
    public void CarNumberClaimIsTypedOnClaimNew()
    {
        using var run = AppRun.Start();
        var vm = ClaimsTab(run, "9001234567", 401);
        var top = Top(vm)!.Id;

        ChooseAddress(run, vm, 103);
        run.WaitForRoute("//Claims/ClaimNew");
        var form = run.PageModel<ClaimNewViewModel>();
        var page = run.Page!;
        var create = page.Find<Button>(b => b.Text == "Создать заявку");
        AppRun.WaitFor(() => form.AddressName == "ЖК «Северный парк», ул. Озёрная, д. 3", "the address");
        // PIN is not offered for this address.
        Assert.False(form.IsPinEnabled);
        // A partial plate fails validation, disables the create button and shows one error.
        page.Find<Entry>().Type("х340");
        Assert.False(AppRun.OnUi(() => create.IsEnabled));
        Assert.Equal(["Недопустимые символы или длина"], form.CarNumber.Errors);
        // Surrounding spaces and lower-case Cyrillic are accepted. The saved plate is trimmed and
        // upper-case Latin: "X340EK177".
        page.Find<Entry>().Type(" х340ек177 ");
        Assert.True(AppRun.OnUi(() => create.IsEnabled));
        create.Click();
        run.WaitForRoute("//Claims");
        var car = NewTop(vm, top);
        Assert.Equal((103, ClaimSubtype.CarNumber, "X340EK177", ClaimState.Active), (car.AddressId, car.Subtype, car.Pin, car.State));

        // An active car claim can be neither shared nor repeated.
        var details = Open(run, vm, car.Id);
        Assert.False(AppRun.OnUi(() => run.Page!.ButtonFor(details.RepeatCommand).IsEnabled));
        AppRun.OnUi(() => details.BackCommand.Execute(null));
        run.WaitForRoute("//Claims");

        // The plate is offered the next time.
        ChooseAddress(run, vm, 103);
        run.WaitForRoute("//Claims/ClaimNew");
        form = run.PageModel<ClaimNewViewModel>();
        // The plate used last is offered first. Repeating it creates another claim with the same
        // plate.
        Assert.Equal("X340EK177", form.PrevNumbers[0]);
        AppRun.OnUi(() => form.RepeatNumberCommand.Execute(form.PrevNumbers[0]));
        run.Page!.Find<Button>(b => b.Text == "Создать заявку").Click();
        run.WaitForRoute("//Claims");
        Assert.Equal("X340EK177", NewTop(vm, car.Id).Pin);
    }

    [Fact]
    public void CancelledClaimIsBusyUntilTheServerCancelsIt()
    {
        using var run = AppRun.Start();
        var vm = ClaimsTab(run, "9005550000");

        // Of the phone's six addresses only one takes claims.
        Assert.Equal([301], ChooseAddress(run, vm, 301));
        run.WaitForRoute("//Claims");
        AppRun.WaitFor(() => vm.Claims.Any(c => c.AddressId == 301 && c.State == ClaimState.Active), "the new claim");
        var item = AppRun.OnUi(() => vm.Claims.First(c => c.AddressId == 301 && c.State == ClaimState.Active));
        var busy = new ConcurrentQueue<bool>();
        // Records each IsBusy change. Cancelling must set it true, then false once the server has
        // cancelled the claim.
        item.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(item.IsBusy)) busy.Enqueue(item.IsBusy); };

        Open(run, vm, item.Id);
        // The button inside the MenuRowView is the cancel action.
        run.Page!.Find<Button>(b => b.Parent?.Parent is MenuRowView).Click();
        run.WaitForRoute("//Claims");
        AppRun.WaitFor(() => item.State == ClaimState.Cancelled, "the cancelled claim");
        Assert.Equal([true, false], busy);
        // The stored record is marked cancelled as well.
        Assert.True(run.Get<ISettingsService>().Storage.GetRecord<Claim>(item.Id).Cancelled);
    }

    [Fact]
    public void RepeatOfAnInactiveClaimCreatesANewOne()
    {
        using var run = AppRun.Start();
        var vm = ClaimsTab(run, "9001234567", 401);
        var top = Top(vm)!.Id;

        Open(run, vm, 401);
        // Claim 401 is out of time, so its menu row is disabled.
        Assert.False(AppRun.OnUi(() => run.Page!.Find<MenuRowView>().IsEnabled));
        run.Page!.Find<Button>(b => b.Text == "Повторить").Click();
        run.WaitForRoute("//Claims");
        var repeated = NewTop(vm, top);
        Assert.Equal((101, ClaimSubtype.Pin, ClaimState.Active), (repeated.AddressId, repeated.Subtype, repeated.State));
        // The repeat gets a new PIN, not the PIN of claim 401.
        Assert.NotEqual("482913", repeated.Pin);
    }

    [Fact]
    public void ActivePinIsSharedBySmsCopyOrAnotherApp()
    {
        using var run = AppRun.Start();
        var vm = ClaimsTab(run, "9001234567", 404);
        var details = Open(run, vm, 404);
        // The text holds the PIN, its end time and the address.
        var text = details.SendPinText;
        Assert.Matches(@"^Пин-код 907351, до .+, ул\. Лесная, д\. 12$", text);
        var share = run.Page!.Find<Button>(b => b.Text == "Переслать пин-код");

        // Each answer picks the share target in the dialog the next click opens.
        Phone.QueueAnswer("СМС");
        share.Click();
        AppRun.WaitFor(() => Phone.SmsComposed.Contains(text), "the SMS composer");
        Phone.QueueAnswer("Копировать");
        share.Click();
        AppRun.WaitFor(() => Phone.ClipboardText == text, "the copied PIN");
        Phone.QueueAnswer("WhatsApp");
        share.Click();
        AppRun.WaitFor(() => Phone.Opened.Contains("whatsapp://send?text=" + WebUtility.UrlEncode(text)), "WhatsApp");
        // Sharing leaves the details page open.
        Assert.Equal("//Claims/Claim", run.Route);
    }

    [Fact]
    public void SyncKeepsUnchangedClaimsAndAnotherPhoneStartsEmpty()
    {
        using var run = AppRun.Start();
        run.WaitForRoute("//Login");
        run.SignIn("9007654321");
        // The same user's other phone makes and cancels claims.
        var web = run.Get<IWebService>();
        // Creates a claim for address 201 through the web service alone, without the app's claim
        // service.
        Claim Create() => web.CreateClaimAsync(201, ClaimSubtype.Pin, "", null, default).GetAwaiter().GetResult().obj;
        var kept = Create();
        var changed = Create();
        run.GoTo("//Claims");
        var vm = run.PageModel<ClaimsViewModel>();
        AppRun.WaitFor(() => vm.Claims.Any(c => c.Id == changed.Id), "the claims");
        var keptClaim = Row(vm, kept.Id).Claim;
        var item = Row(vm, changed.Id);
        var changedClaim = item.Claim;

        web.CancelClaimAsync(changed.Id, default).GetAwaiter().GetResult();
        var added = Create();
        AppRun.OnUi(() => vm.SyncCommand.Execute(null));
        AppRun.WaitFor(() => Top(vm)?.Id == added.Id, "the new claim");
        // Sync keeps both the item and the Claim of an unchanged claim. For a changed claim, the
        // same item gets a new Claim with the cancelled state.
        Assert.Same(keptClaim, Row(vm, kept.Id).Claim);
        Assert.Same(item, Row(vm, changed.Id));
        Assert.NotSame(changedClaim, item.Claim);
        Assert.Equal(ClaimState.Cancelled, item.State);
        // The store holds all three claims; the second one is marked cancelled.
        Assert.Equal([kept.Id, changed.Id, added.Id], Stored(run).Select(c => c.Id));
        Assert.True(Stored(run)[1].Cancelled);

        // A refused query shows the server's error; the list stays.
        TestServer.Post("/standin/phones/79007654321/block");
        try
        {
            AppRun.OnUi(() => vm.SyncCommand.Execute(null));
            // The alert carries the server's error code, and the three claims stay listed.
            AppRun.WaitFor(() => vm.AlertMessage?.Contains("код 001") == true, "the error");
            Assert.Equal(3, AppRun.OnUi(() => vm.Claims.Count(c => !c.IsHeader)));
        }
        finally
        {
            TestServer.Post("/standin/phones/79007654321/unblock");
        }

        // Signed in with another phone (as the login page does it, past its pause between
        // requests): the first phone's claims are gone, shown and stored.
        run.SignInByCalls("79005550000");
        run.GoTo("//Main");
        AppRun.OnUi(() => Shell.Current.GoToAsync("//Claims"));
        // The first phone's claims must leave both the list and the store.
        AppRun.WaitFor(() => vm.Claims.All(c => c.AddressId != 201), "the first phone's claims to go");
        Assert.DoesNotContain(Stored(run), c => c.AddressId == 201);
    }

    /// <summary>
    /// Answers every call with an OK result, the message "Создана" and claim 900, whose BeginTime
    /// is SecondsToBegin from now. The method and its arguments are ignored.
    /// </summary>
    public class FakeWeb : DispatchProxy
    {
        public double SecondsToBegin;

        protected override object? Invoke(MethodInfo? method, object?[]? args)
            => Task.FromResult((WebResult.OK, "Создана", new Claim { Id = 900, Created = DateTime.UtcNow, BeginTime = DateTime.UtcNow.AddSeconds(SecondsToBegin) }));
    }

    [Fact]
    public void DelayMessageFollowsTheTimeToActivation()
    {
        using var run = AppRun.Start();
        run.WaitForRoute("//Login");
        var web = DispatchProxy.Create<IWebService, FakeWeb>();
        var service = new ClaimService(run.Get<ISettingsService>(), web);
        var messages = new BlockingCollection<string>();
        WeakReferenceMessenger.Default.Register<BlockingCollection<string>, ClaimNewCompleted>(messages, (r, m) => r.Add(m.Value.Message));
        string After(int seconds)
        {
            ((FakeWeb)(object)web).SecondsToBegin = seconds + 0.5;
            service.CreateClaim(201, ClaimSubtype.Pin, "");
            return messages.Take();
        }

        const string later = "Заявка создана, но будет активирована ";
        // 7500 s is 2 h 5 min and 3661 s is 1 h 1 min 1 s. 3660 s is shown as 61 minutes alone, 61
        // s as 1 minute, and 16 to 60 s as within a minute. At 15 s the server's own message is
        // passed through.
        Assert.Equal(later + "через 2ч. 5мин.", After(7500));
        Assert.Equal(later + "через 1ч. 1мин.", After(3661));
        Assert.Equal(later + "через 61мин.", After(3660));
        Assert.Equal(later + "через 1мин.", After(61));
        Assert.Equal(later + "в течение минуты", After(60));
        Assert.Equal(later + "в течение минуты", After(16));
        Assert.Equal("Создана", After(15));
    }

    /// <summary>
    /// Keeps the argument array of the last Pop call and returns null for every call. The helper
    /// below reads index 1 of that array as the created claim.
    /// </summary>
    public class FakeNavigation : DispatchProxy
    {
        public object?[]? Popped;

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            if (method!.Name == nameof(INavigationService.Pop))
                Popped = (object?[])args![0]!;
            return null;
        }
    }

    [Fact]
    public void ClaimNewMapsLookAlikeLettersAndPicksTheSubtype()
    {
        using var run = AppRun.Start();
        run.WaitForRoute("//Login");
        var navigation = DispatchProxy.Create<INavigationService, FakeNavigation>();
        // Builds a fresh form for the address, sets the plate (choosing PIN first when asked) and
        // runs validate and create on the UI thread. Popped is cleared beforehand, so null means
        // create did not pop.
        Claim? Created(Address address, string? plate, bool pin = false)
        {
            var form = new ClaimNewViewModel(run.Get<IClaimService>(), navigation, run.Get<ISettingsService>());
            form.ApplyQueryAttributes(new Dictionary<string, object> { ["Address"] = address });
            form.InitializeAsync();
            ((FakeNavigation)(object)navigation).Popped = null;
            AppRun.OnUi(() =>
            {
                if (pin)
                    form.SelectPinCommand.Execute(null);
                form.CarNumber.Value = plate;
                form.ValidateCarNumberCommand.Execute(null);
                form.CreateCommand.Execute(null);
            });
            return ((FakeNavigation)(object)navigation).Popped?[1] as Claim;
        }

        var both = new Address { Id = 7, ClaimEnableCarNumber = true, ClaimEnablePinAndComment = true };
        // Each of the twelve Cyrillic letters that look like Latin plate letters maps to its Latin
        // match.
        Assert.Equal("ABEKMHOPCTXY", Created(both, "авекмнорстху")!.Pin);
        // A hyphen makes the plate invalid, so nothing is created.
        Assert.Null(Created(both, "авек-мнор"));
        // Choosing PIN where both kinds are enabled gives a PinAndComment claim with an empty Pin.
        var comment = Created(both, null, pin: true)!;
        Assert.Equal((ClaimSubtype.PinAndComment, "", 7), (comment.Subtype, comment.Pin, comment.AddressId));
        // PIN is not offered where the address takes car numbers only.
        Assert.Equal(ClaimSubtype.CarNumber, Created(new Address { Id = 8, ClaimEnableCarNumber = true }, "A123BC77", pin: true)!.Subtype);
    }
}
