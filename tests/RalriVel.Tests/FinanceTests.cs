/*
 * Runs the finance tab end to end through AppRun. Each test starts the app, signs in, waits for
 * routes and page models, then acts through commands, buttons or taps and checks view-model state
 * and the orders TestServer recorded. SignedInFinance and OpenBalance give the shared path Login,
 * barriers tab, //Finance, FindAddress, Balance; later tests go on from Balance to Pay, PayLink
 * and Binding. PayModel instead builds a PayViewModel straight from a hand-made BalanceInfo, so
 * the sum rounding, range clamping and date warning rules can be checked case by case without
 * navigating.
 */
using System.Text.Json;
using RalriVel.Models;
using RalriVel.Services;
using RalriVel.ViewModels;

namespace RalriVel.Tests;

/// <summary>
/// The finance tab: recent addresses, balance, offer, pay, pay link and card bindings.
/// </summary>
public class FinanceTests
{
    /// <summary>
    /// Signs in with the fixed phone number and lands on //Finance, returning that page's model;
    /// every navigating test starts here.
    /// </summary>
    private static FinanceViewModel SignedInFinance(AppRun run)
    {
        run.WaitForRoute("//Login");
        run.SignIn("9001234567");
        // The tab is chosen once the barriers tab shows the addresses; FindAddress lists those it finds then.
        var tree = run.PageModel<MainViewModel>();
        // Only entries with NumSelector 0 are counted, so other rows in the tree can't satisfy the
        // wait early.
        AppRun.WaitFor(() => tree.Tree.Count(h => h.NumSelector == 0) == 3, "the addresses");
        run.GoTo("//Finance");
        return run.PageModel<FinanceViewModel>();
    }

    /// <summary>Find, then choose the address: its Balance opens once the balance has loaded.</summary>
    private static BalanceViewModel OpenBalance(AppRun run, FinanceViewModel finance, int addressId)
    {
        AppRun.OnUi(() => finance.FindCommand.Execute(null));
        run.WaitForRoute("//Finance/FindAddress");
        var find = run.PageModel<FindAddressViewModel>();
        // First throws if no listed address has that id, so an address without a contract (103)
        // can't be opened this way.
        AppRun.OnUi(() => find.SelectAddressCommand.Execute(find.SourceList.First(a => a.Id == addressId)));
        run.WaitForRoute("//Finance/Balance");
        var balance = run.PageModel<BalanceViewModel>();
        // The route changes before the balance arrives, so callers get a model whose Balance is
        // already set.
        AppRun.WaitFor(() => balance.Balance is not null, "the balance");
        return balance;
    }

    [Fact]
    public void RecentAddressesAndFind()
    {
        using var run = AppRun.Start();
        var finance = SignedInFinance(run);
        // Nothing has been opened yet, so the recent list is not shown.
        Assert.False(finance.IsLastPresented);
        // Returns from Balance and waits for the tab, so the next open starts from //Finance as a
        // user would.
        void Back()
        {
            AppRun.OnUi(() => run.PageModel<BalanceViewModel>().BackCommand.Execute(null));
            run.WaitForRoute("//Finance");
        }

        // Find lists only the contract addresses (103 has none).
        AppRun.OnUi(() => finance.FindCommand.Execute(null));
        run.WaitForRoute("//Finance/FindAddress");
        // The list's order is fixed as 102 then 101.
        Assert.Equal([102, 101], run.PageModel<FindAddressViewModel>().SourceList.Select(a => a.Id));
        // Pops FindAddress without choosing an address, so nothing is added to the recent list.
        AppRun.OnUi(() => Shell.Current.GoToAsync(".."));
        run.WaitForRoute("//Finance");

        Assert.Equal("ул. Лесная, д. 12", OpenBalance(run, finance, 101).AddressName);
        Back();
        Assert.Equal("пр. Мира, д. 45, корп. 2", OpenBalance(run, finance, 102).AddressName);
        Back();
        // The recent list is rebuilt after returning to the tab, so the test waits for it; the
        // address opened last (102) comes first.
        AppRun.WaitFor(() => finance.LastAddrs.Count == 2, "both addresses in the recent list");
        Assert.Equal(["пр. Мира, д. 45, корп. 2", "ул. Лесная, д. 12"], finance.LastAddrs);
        Assert.True(finance.IsLastPresented);

        // A tap on the second recent row opens its balance and moves it first.
        AppRun.OnUi(() => run.Page!.Find<ListView>().NotifyRowTapped(0, 1, null));
        run.WaitForRoute("//Finance/Balance");
        Assert.Equal("ул. Лесная, д. 12", run.PageModel<BalanceViewModel>().AddressName);
        Back();
        // The reorder shows only after coming back, hence the wait rather than an immediate check.
        AppRun.WaitFor(() => finance.LastAddrs[0] == "ул. Лесная, д. 12", "the reopened address first");
    }

    [Fact]
    public void BalanceShowsTheContractAndAcceptsTheOffer()
    {
        using var run = AppRun.Start();
        var balance = OpenBalance(run, SignedInFinance(run), 101);
        var page = run.Page!;

        Assert.Equal(-1250.50m, balance.Balance);
        Assert.Equal(120m, balance.Bonuses);
        Assert.Equal("Охрана территории и обслуживание шлагбаумов", balance.ContractInfo);
        Assert.StartsWith("Предлагаем перейти на годовой тариф", balance.OfferText);
        // While the offer is shown, the balance part is disabled and the offer's check box starts
        // checked.
        Assert.True(balance.OfferEnabled);
        Assert.False(balance.BalanceEnabled);
        var check = page.Find<CheckBox>();
        Assert.True(AppRun.OnUi(() => check.IsChecked));

        // Accepting enables the balance and clears the check box.
        page.ButtonFor(balance.AcceptCommand).Click();
        AppRun.WaitFor(() => balance.BalanceEnabled, "the balance after the offer");
        Assert.False(AppRun.OnUi(() => check.IsChecked));

        // Reloading from the server removes the offer while the balance stays at −1250.50.
        AppRun.OnUi(() => balance.SynchronizeCommand.Execute(null));
        AppRun.WaitFor(() => !balance.IsBusy && !balance.OfferPresented, "the server's balance without the offer");
        Assert.Equal(-1250.50m, balance.Balance);
    }

    [Fact]
    public void PaySumIsValidatedAndSentInKopecks()
    {
        using var run = AppRun.Start();
        var balance = OpenBalance(run, SignedInFinance(run), 101);
        // Through the command: while the offer test has not yet accepted the offer, it hides the button.
        AppRun.OnUi(() => balance.PayCommand.Execute(null));
        run.WaitForRoute("//Finance/Balance/Pay");
        var pay = run.PageModel<PayViewModel>();
        AppRun.WaitFor(() => pay.IsModelInitialized, "the balance info on the pay page");
        var page = run.Page!;
        var sum = page.Find<Entry>();
        // The sum field starts filled, and the contract number and cost come from address 101's
        // balance info.
        Assert.Equal("2750.50", AppRun.OnUi(() => sum.Text));
        Assert.Equal("Д-5001/2023", pay.ContractNumber);
        Assert.Equal(1500m, pay.Cost);

        // 99.99 is below the 100 minimum: a single range error, and CanPay and the button are both
        // off.
        sum.Type("99.99");
        Assert.Equal(["от 100 до 30 000 р."], pay.PaySum.Errors);
        Assert.False(pay.CanPay);
        Assert.False(AppRun.OnUi(() => page.ButtonFor(pay.PayCommand).IsEnabled));

        // 150.509 is accepted; the order carries 15050 kopecks, so 150.509 × 100 = 15050.9 loses
        // its fraction of a kopeck instead of rounding up to 15051.
        sum.Type("150.509");
        Assert.True(pay.CanPay);
        page.ButtonFor(pay.PayCommand).Click();
        run.WaitForRoute("//Finance/Balance/Pay/PayLink");
        // The test server's last order is the one this click created.
        var order = JsonSerializer.Deserialize<List<JsonElement>>(TestServer.Get("/standin/orders"))!.Last();
        Assert.Equal(15050, order.GetProperty("Amount").GetInt32());
        Assert.Equal(5001, order.GetProperty("ContractId").GetInt32());
    }

    [Fact]
    public void PayLinkOpensCopiesAndReadsTheOrderState()
    {
        using var run = AppRun.Start();
        var balance = OpenBalance(run, SignedInFinance(run), 102);
        run.Page!.ButtonFor(balance.PayCommand).Click();
        run.WaitForRoute("//Finance/Balance/Pay");
        var pay = run.PageModel<PayViewModel>();
        AppRun.WaitFor(() => pay.IsModelInitialized, "the balance info on the pay page");
        run.Page!.ButtonFor(pay.PayCommand).Click();
        run.WaitForRoute("//Finance/Balance/Pay/PayLink");
        var link = run.PageModel<PayLinkViewModel>();
        var page = run.Page!;
        // The bank form URL is built from the new order's id, and the next two steps expect
        // exactly this string.
        var order = JsonSerializer.Deserialize<List<JsonElement>>(TestServer.Get("/standin/orders"))!.Last();
        var orderId = order.GetProperty("OrderId").GetString()!;
        var formUrl = $"{TestServer.Url}/bank/form/{orderId}";

        // Pay opens the form in the phone's browser and Copy puts the same URL on the clipboard.
        page.ButtonFor(link.PayCommand).Click();
        AppRun.WaitFor(() => Android.StandIn.Phone.Opened.Contains(formUrl), "the bank form in the browser");
        page.ButtonFor(link.CopyCommand).Click();
        AppRun.WaitFor(() => Android.StandIn.Phone.ClipboardText == formUrl, "the link on the clipboard");

        var web = run.Get<IWebService>();
        // Resumes the order by order id or by bank invoice id, blocking until the call ends; every
        // call must answer OK.
        PaymentState? State(string? id, string? invoice)
        {
            var (result, _, state) = web.ResumePaymentAsync(id, invoice, true, CancellationToken.None).GetAwaiter().GetResult();
            Assert.Equal(WebResult.OK, result);
            return state;
        }
        // The state is 0 until the test server marks the order paid; afterwards the invoice id
        // alone finds it with state 2.
        Assert.Equal(0, State(orderId, null)!.OrderState);
        TestServer.Post($"/standin/orders/{orderId}/pay");
        Assert.Equal(2, State(null, order.GetProperty("BankInvoiceId").GetString())!.OrderState);

        // BackToRoot leaves Pay and PayLink together and returns to the tab.
        page.ButtonFor(link.BackToRootCommand).Click();
        run.WaitForRoute("//Finance");
    }

    [Fact]
    public void CardBindingsFollowTheServersList()
    {
        using var run = AppRun.Start();
        var balance = OpenBalance(run, SignedInFinance(run), 101);
        AppRun.OnUi(() => balance.CardBindingCommand.Execute(null)); // as in the pay test
        run.WaitForRoute("//Finance/Balance/Binding");
        var cards = run.PageModel<CardBindingViewModel>();
        // Address 101 has two bound cards.
        AppRun.WaitFor(() => cards.Cards.Count == 2, "the cards");
        var list = run.Page!.Find<CollectionView>();
        // Each card as id:Autopayment, in list order and read on the UI thread, so a whole list
        // state can be compared as one string.
        string States() => AppRun.OnUi(() => string.Join(" ", cards.Cards.Select(c => $"{c.CardBindingId}:{c.Autopayment}")));

        // A tap on the card switches its autopayment; a Main card exists, so it becomes Reserve.
        Tap(list, cards.Cards[1], card => card);
        AppRun.WaitFor(() => States() == "cb-5001-1:Main cb-5001-2:Reserve", "the card in reserve");
        // Its edit icon makes it the main card; the server moves the other to reserve.
        Tap(list, cards.Cards[1], card => Icon(card, "edit.png"));
        AppRun.WaitFor(() => States() == "cb-5001-1:Reserve cb-5001-2:Main", "the new main card");
        // Deleting leaves the server's one card.
        Tap(list, cards.Cards[0], card => Icon(card, "delete.png"));
        AppRun.WaitFor(() => States() == "cb-5001-2:Main", "the card deleted");

        // The balance info carries the new list to the next visit.
        AppRun.OnUi(() => cards.BackCommand.Execute(null));
        run.WaitForRoute("//Finance/Balance");
        AppRun.OnUi(() => balance.CardBindingCommand.Execute(null));
        run.WaitForRoute("//Finance/Balance/Binding");
        cards = run.PageModel<CardBindingViewModel>();
        AppRun.WaitFor(() => States() == "cb-5001-2:Main", "the kept card on the next visit");
    }

    /// <summary>
    /// Single throws unless the row holds exactly one image with that file.
    /// </summary>
    private static Image Icon(View row, string file)
        => row.GetVisualTreeDescendants().OfType<Image>().Single(i => (i.Source as FileImageSource)?.File == file);

    /// <summary>Taps a view of the card's row as the list's template builds it.</summary>
    private static void Tap(CollectionView list, CardBindingDTO card, Func<View, View> target) => AppRun.OnUi(() =>
    {
        // Builds a fresh row from the item template, because the rendered rows are not reachable
        // here; the card becomes its binding context.
        var row = (View)list.ItemTemplate.CreateContent();
        row.BindingContext = card;
        // Placing the row under the list gives bindings that look up the visual tree the same
        // ancestors as a rendered row.
        row.Parent = list;
        // Runs the target's only tap recognizer, with its parameter, just as a real tap would.
        var tap = target(row).GestureRecognizers.OfType<TapGestureRecognizer>().Single();
        tap.Command.Execute(tap.CommandParameter);
    });

    /// <summary>
    /// Passes the info under the "BalanceInfo" query key that navigation would use; InitializeAsync
    /// is not awaited, and callers read the model's values right after it returns.
    /// </summary>
    private static PayViewModel PayModel(AppRun run, BalanceInfo info) => AppRun.OnUi(() =>
    {
        var pay = run.Get<PayViewModel>();
        pay.ApplyQueryAttributes(new Dictionary<string, object> { ["BalanceInfo"] = info });
        pay.InitializeAsync();
        return pay;
    });

    [Fact]
    public void RecommendedSumIsRoundedAndClampedToThePayRange()
    {
        using var run = AppRun.Start();
        run.WaitForRoute("//Login");
        // With no balance info the sum defaults to "100", the range minimum.
        Assert.Equal("100", run.Get<PayViewModel>().PaySum.Value);

        // Each pair is a recommended amount and the text expected: 0 and 99.999 go up to the 100
        // minimum; 250 has no decimals while 250.5 shows two; 250.005 rounds up to 250.01, not to
        // the even 250.00; 250.004 rounds down; anything above 30000 is cut to 30000.
        foreach (var (amount, sum) in new[] { (0m, "100"), (99.999m, "100"), (250m, "250"), (250.5m, "250.50"),
            (250.005m, "250.01"), (250.004m, "250"), (30000.01m, "30000"), (45000m, "30000") })
        {
            var pay = PayModel(run, new BalanceInfo { RecommendedAmount = amount });
            Assert.Equal(sum, pay.RecommendedSum);
            Assert.Equal(sum, pay.PaySum.Value);
            Assert.True(pay.CanPay);
        }
    }

    [Fact]
    public void PayInfoWarnsAfterTheEighthWhenThePaidMonthEndsEarly()
    {
        using var run = AppRun.Start();
        run.WaitForRoute("//Login");
        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);
        string? Info(DateTime? expires, DateTime? start)
            => PayModel(run, new BalanceInfo { PaymentExpires = expires, StartProvide = start }).PayInfo;
        // The expected result depends on the run date: the warning is expected only after the 8th
        // of the month.
        var warning = today.Day > 8 ? "Оплата за текущий месяц будет списана в полном объеме по действующему тарифу не зависимо от даты оплаты!" : null;

        // Paid until the day before month end with service from the month's start: the warning
        // applies. Paid until month end, service starting after the 1st, or no start date: no
        // warning.
        Assert.Equal(warning, Info(monthEnd.AddDays(-1), monthStart));
        Assert.Equal(warning, Info(null, monthStart.AddYears(-1)));
        Assert.Null(Info(monthEnd, monthStart.AddYears(-1)));
        Assert.Null(Info(monthEnd.AddDays(-1), monthStart.AddDays(1)));
        Assert.Null(Info(monthEnd.AddDays(-1), null));
    }

    [Fact]
    public void LastFiveOrdersCanBeResumedByTheirInvoiceId()
    {
        using var run = AppRun.Start();
        run.WaitForRoute("//Login");
        run.SignIn("9001234567");
        var web = run.Get<IWebService>();
        // Creates six orders for contract 5002; Item3 holds each order's ids.
        var orders = Enumerable.Range(0, 6)
            .Select(_ => web.CreatePaymentAsync(5002, 10000, false, "web", CancellationToken.None).GetAwaiter().GetResult().Item3)
            .ToList();
        (WebResult, string?) Resume(string invoice, bool success)
        {
            // With the order id null, only the invoice id identifies the order.
            var (result, _, state) = web.ResumePaymentAsync(null!, invoice, success, CancellationToken.None).GetAwaiter().GetResult();
            return (result, state?.OrderId);
        }

        // The oldest of six is gone: no order id reaches the server.
        Assert.Equal(WebResult.NeedUpdate, Resume(orders[0].BankInvoiceId, true).Item1);
        // The second order, and the sixth even with success false, resolve to their own order ids;
        // an unknown invoice fails like the dropped oldest one.
        Assert.Equal((WebResult.OK, orders[1].OrderId), Resume(orders[1].BankInvoiceId, true));
        Assert.Equal((WebResult.OK, orders[5].OrderId), Resume(orders[5].BankInvoiceId, false));
        Assert.Equal(WebResult.NeedUpdate, Resume("unknown", true).Item1);
    }
}
