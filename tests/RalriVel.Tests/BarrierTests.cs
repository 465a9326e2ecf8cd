/*
 * Drives the barriers tab end to end. Each test starts a fresh app run, signs in with a test
 * phone, waits for the address tree on the main page model and then acts through its commands on
 * the UI thread. Rows are told apart by NumSelector level, Id and, for camera rows, CamId. The
 * Names helper shows level 0 as addresses, 1 as groups, 2 as barriers and 3 as the footer. Changes
 * to server data, such as removed barriers and hidden addresses, are posted to the test server and
 * undone in finally blocks, since later tests read the same server.
 */
using System.Text.Json;
using Android.StandIn;
using RalriVel.Messages;
using RalriVel.Models;
using RalriVel.Services;
using RalriVel.ViewModels;

namespace RalriVel.Tests;

/// <summary>
/// The barriers tab: tree, open, snapshots, live video and finding an address.
/// </summary>
public class BarrierTests
{
    /// <summary>
    /// Expects a fresh run to land on the login route. It signs in, then waits until the tree holds
    /// exactly the given number of address rows. A wrong count times out after the default 15
    /// seconds.
    /// </summary>
    private static MainViewModel SignedInTree(AppRun run, string phone, int addresses)
    {
        run.WaitForRoute("//Login");
        run.SignIn(phone);
        var vm = run.PageModel<MainViewModel>();
        AppRun.WaitFor(() => vm.Tree.Count(h => h.NumSelector == 0) == addresses, $"{addresses} addresses in the tree");
        return vm;
    }

    /// <summary>
    /// A camId below zero, the default, ignores the camera. Camera rows of one barrier share an Id,
    /// so they need an explicit camId to be told apart. First throws when no row matches.
    /// </summary>
    private static HierarhicalItem Row(MainViewModel vm, int selector, int id, int camId = -1)
        => AppRun.OnUi(() => vm.Tree.First(h => h.NumSelector == selector && h.Id == id && (camId < 0 || h.CamId == camId)));

    /// <summary>
    /// Reads the state before executing so the wait can see the flip either way. The same helper
    /// both expands and collapses.
    /// </summary>
    private static void Toggle(MainViewModel vm, HierarhicalItem row)
    {
        var expanded = row.IsExpanded;
        AppRun.OnUi(() => vm.ExpandOrCollapseCommand.Execute(row));
        AppRun.WaitFor(() => row.IsExpanded != expanded, "the row to expand or collapse");
    }

    /// <summary>
    /// Shows the visible tree as level:name joined by " | ", with the level-3 row written as
    /// "footer", so a whole-tree assertion compares one string.
    /// </summary>
    private static string Names(MainViewModel vm)
        => AppRun.OnUi(() => string.Join(" | ", vm.Tree.Select(h => h.NumSelector == 3 ? "footer" : $"{h.NumSelector}:{h.Name}")));

    /// <summary>
    /// The server's record spans every open it has seen, so it is filtered to one barrier. Each
    /// entry is read for its Path, Status and BarrierId properties.
    /// </summary>
    private static List<JsonElement> Opens(int barrierId)
        => JsonSerializer.Deserialize<List<JsonElement>>(TestServer.Get("/standin/opens"))!
            .Where(o => o.GetProperty("BarrierId").GetInt32() == barrierId).ToList();

    [Fact]
    public void TreeShowsTheServersAddressesGroupsAndCameras()
    {
        using var run = AppRun.Start();
        var vm = SignedInTree(run, "9001234567", 3);

        // Before any tap, only the address rows and the footer are visible.
        Assert.Equal("0:ЖК «Северный парк», ул. Озёрная, д. 3 | 0:пр. Мира, д. 45, корп. 2 | 0:ул. Лесная, д. 12 | footer", Names(vm));

        // Expanding address 101 inserts its two groups directly below it, before the footer.
        Toggle(vm, Row(vm, 0, 101));
        Assert.Equal("0:ЖК «Северный парк», ул. Озёрная, д. 3 | 0:пр. Мира, д. 45, корп. 2 | 0:ул. Лесная, д. 12 | 1:Въезд | 1:Выезд | footer", Names(vm));

        // Barrier 1011 appears as two camera rows under the group, after the wicket.
        Toggle(vm, Row(vm, 1, 1012));
        Assert.Contains("0:ул. Лесная, д. 12 | 1:Въезд | 2:Калитка | 2:Шлагбаум въезд, Въезд, общий план | 2:Шлагбаум въезд, Въезд, номера | 1:Выезд", Names(vm));

        // Collapsing the address also removes the rows of its expanded group, leaving three
        // addresses and the footer.
        Toggle(vm, Row(vm, 0, 101));
        Assert.Equal(4, AppRun.OnUi(() => vm.Tree.Count));
    }

    [Fact]
    public void OpeningABarrierFallsBackToTheOtherServer()
    {
        using var run = AppRun.Start();
        var vm = SignedInTree(run, "9001234567", 3);
        Toggle(vm, Row(vm, 0, 101));
        Toggle(vm, Row(vm, 1, 1014));

        var gate = Row(vm, 2, 1013);
        // A healthy barrier reaches OpenState 1 with a single request on the open path.
        AppRun.OnUi(() => vm.OpenCommand.Execute(gate));
        AppRun.WaitFor(() => gate.OpenState == 1, "the barrier to open");
        Assert.Equal(["open"], Opens(1013).Select(o => o.GetProperty("Path").GetString()));

        // The offline barrier answers 503; the same id is opened through crossopen.
        var offline = Row(vm, 2, 1014);
        AppRun.OnUi(() => vm.OpenCommand.Execute(offline));
        AppRun.WaitFor(() => offline.OpenState == 1, "the offline barrier to open");
        Assert.Equal(["open:503", "crossopen:200"], Opens(1014).Select(o => $"{o.GetProperty("Path").GetString()}:{o.GetProperty("Status").GetInt32()}"));

        // A barrier the server no longer has: the state returns and the error is shown.
        Toggle(vm, Row(vm, 1, 1012));
        var wicket = Row(vm, 2, 1012);
        // The barrier is removed on the server only after its row is taken, so the app still shows
        // it. The finally block restores it for later tests.
        TestServer.Post("/standin/barriers/1012/remove");
        try
        {
            AppRun.OnUi(() => vm.OpenCommand.Execute(wicket));
            AppRun.WaitFor(() => vm.AlertMessage == "Возможно, требуется обновление!", "the error");
            // After the failure the row's state is back at 0.
            Assert.Equal(0, wicket.OpenState);
        }
        finally
        {
            TestServer.Post("/standin/barriers/1012/restore");
        }
    }

    [Fact]
    public void ScrolledRowsGetFreshSnapshotsKeptInTheDatabase()
    {
        using var run = AppRun.Start();
        var vm = SignedInTree(run, "9007654321", 1);
        var row = Row(vm, 2, 2011, 20111);
        // With a fresh database, the row has no image until it is scrolled into view.
        Assert.Null(row.Snapshot.Image);

        // Raises the list's Scrolled event with items 0 to 2 visible, which is what this test
        // expects to trigger fetching snapshots for those rows.
        AppRun.OnUi(() => run.Page!.Find<CollectionView>().SendScrolled(new ItemsViewScrolledEventArgs { FirstVisibleItemIndex = 0, LastVisibleItemIndex = 2 }));

        AppRun.WaitFor(() => row.Snapshot.Image is not null && !row.Snapshot.IsLoading, "the snapshot");
        // The bytes begin with the JPEG start-of-image marker.
        Assert.Equal([0xFF, 0xD8], row.Snapshot.Image.Take(2));
        Assert.True(row.Snapshot.Length > 100);
        // The snapshot is also stored under camera id 20111, with the same length as the one
        // shown.
        var stored = run.Get<ISettingsService>().Storage.GetRecord<Snapshot>(20111);
        Assert.Equal(row.Snapshot.Length, stored.Length);
    }

    [Fact]
    public void LiveVideoShowsFramesAndOpensTheBarrier()
    {
        using var run = AppRun.Start();
        var vm = SignedInTree(run, "9007654321", 1);
        var row = Row(vm, 2, 2011, 20111);

        AppRun.OnUi(() => vm.PlayVideoCommand.Execute(row));
        run.WaitForRoute("//Main/SnapshotVideo");
        var video = run.PageModel<SnapshotVideoViewModel>();
        Assert.Equal("ул. Садовая, д. 7", video.AddrName);
        var frames = 0;
        // Counts Image changes on the video page's snapshot. Two or more means frames keep
        // arriving rather than a single still.
        video.Snapshot!.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Snapshot.Image)) frames++; };
        AppRun.WaitFor(() => frames >= 2, "frames from the camera");

        // Stays null until OpenState returns to 0, then records whether that change was raised on
        // the UI thread.
        bool? idleOnUi = null;
        video.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(video.OpenState) && video.OpenState == 0) idleOnUi = UiThread.IsCurrent; };
        AppRun.OnUi(() => video.OpenCommand.Execute(null));
        AppRun.WaitFor(() => video.OpenState == 1, "the barrier to open");
        // Exactly one open request reaches the server for this barrier.
        Assert.Single(Opens(2011));
        // Once the arm is down again the state is idle, set on the UI thread.
        AppRun.WaitFor(() => idleOnUi is not null, "the barrier's state back to idle", 10);
        Assert.True(idleOnUi);

        // Clicking the button with this glyph text is expected to hide the header grid.
        run.Page!.Find<Button>(b => b.Text == "\ue5d0").Click();
        Assert.False(AppRun.OnUi(() => run.Page!.FindByName<Grid>("header").IsVisible));

        AppRun.OnUi(() => video.BackCommand.Execute(null));
        run.WaitForRoute("//Main");
        // After going back, a 1.5 s pause lets frames already under way land. The count must then
        // stay unchanged for another 2.5 s, which shows the stream has stopped.
        Thread.Sleep(1500);
        var stopped = frames;
        Thread.Sleep(2500);
        Assert.Equal(stopped, frames);
    }

    [Fact]
    public void FoundAddressIsShownOnTheBarriersTab()
    {
        using var run = AppRun.Start();
        var vm = SignedInTree(run, "9005550000", 5);
        // Collects the address ids sent with ScrollToAddress messages, with the list itself as the
        // recipient.
        var scrolledTo = new List<int>();
        WeakReferenceMessenger.Default.Register<List<int>, ScrollToAddress>(scrolledTo, (r, m) => r.Add(m.Value));

        AppRun.OnUi(() => vm.FindAddressCommand.Execute(null));
        run.WaitForRoute("//Main/FindAddress");
        var find = run.PageModel<FindAddressViewModel>();
        // The finder offers six addresses, one more than the tree's five.
        Assert.Equal(6, find.SourceList.Count);
        AppRun.OnUi(() => find.FindText = "Бе");
        // "Бе" leaves all six, while "д. 8" narrows the list to exactly one.
        Assert.Equal(6, find.SourceList.Count);
        AppRun.OnUi(() => find.FindText = "д. 8");
        var found = Assert.Single(find.SourceList);

        AppRun.OnUi(() => find.SelectAddressCommand.Execute(found));
        run.WaitForRoute("//Main");
        // Selecting returns to the tree with the found address at the top. The address count is
        // unchanged and at least one scroll message has been sent.
        AppRun.WaitFor(() => vm.Tree[0].Id == found.Id, "the found address at the top");
        Assert.Equal(5, AppRun.OnUi(() => vm.Tree.Count(h => h.NumSelector == 0)));
        Assert.NotEmpty(scrolledTo);
    }

    [Fact]
    public void SyncAppliesTheServersChanges()
    {
        using var run = AppRun.Start();
        var vm = SignedInTree(run, "9001234567", 3);
        Toggle(vm, Row(vm, 0, 101));
        Toggle(vm, Row(vm, 1, 1012));

        // Address 103 is hidden for this phone and barrier 1012 is removed. Both are reverted in
        // finally.
        TestServer.Post("/standin/phones/79001234567/addresses/103/hide");
        TestServer.Post("/standin/barriers/1012/remove");
        try
        {
            AppRun.OnUi(() => vm.SyncCommand.Execute(null));
            AppRun.WaitFor(() => vm.Tree.Count(h => h.NumSelector == 0) == 2, "the hidden address to go");
            // The address whose barriers changed is collapsed; its group lost the barrier.
            Assert.Equal("0:пр. Мира, д. 45, корп. 2 | 0:ул. Лесная, д. 12 | footer", Names(vm));
            var address = Row(vm, 0, 101);
            // Barrier 1012 is gone from every group of address 101 in the model, even though those
            // rows are collapsed.
            Assert.DoesNotContain(address.Children.SelectMany(g => g.Children), b => b.Id == 1012);
        }
        finally
        {
            TestServer.Post("/standin/phones/79001234567/addresses/103/show");
            TestServer.Post("/standin/barriers/1012/restore");
        }

        // A second sync after the restore brings address 103 back.
        AppRun.OnUi(() => vm.SyncCommand.Execute(null));
        AppRun.WaitFor(() => vm.Tree.Count(h => h.NumSelector == 0) == 3, "the address to come back");
    }

    [Fact]
    public void TreeKeepsAtMostFiveAddressesAndExpandsASingleOne()
    {
        using (var run = AppRun.Start())
        {
            var vm = SignedInTree(run, "9005550000", 5);
            // Address 303 belongs to this phone but is left out of the tree, which shows five.
            Assert.DoesNotContain(AppRun.OnUi(() => vm.Tree.ToList()), h => h.Id == 303);
        }

        using var single = AppRun.Start();
        var tree = SignedInTree(single, "9007654321", 1);
        // A phone with a single address gets it expanded with no tap. Its barrier row comes
        // directly under it, with no group row.
        AppRun.WaitFor(() => Row(tree, 0, 201).IsExpanded, "the only address to expand");
        Assert.Equal("0:ул. Садовая, д. 7 | 2:Шлагбаум | footer", Names(tree));
    }

    [Fact]
    public void TreeIsRebuiltFromTheSavedStateOnTheNextStart()
    {
        string appData;
        string before;
        // The first run expands two addresses and a group. Disposing it pauses the activity, and
        // the state it leaves in appData is read by the next run.
        using (var run = AppRun.Start())
        {
            appData = run.AppData;
            var vm = SignedInTree(run, "9001234567", 3);
            Toggle(vm, Row(vm, 0, 102));
            Toggle(vm, Row(vm, 0, 101));
            Toggle(vm, Row(vm, 1, 1014));
            before = Names(vm);
        }

        MainViewModel tree;
        // A second start on the same folder goes straight to //Main and shows the same rows, with
        // group 1014 still expanded.
        var next = AppRun.Start(appData);
        using (next)
        {
            next.WaitForRoute("//Main");
            tree = next.PageModel<MainViewModel>();
            Assert.Equal(before, Names(tree));
            Assert.True(Row(tree, 1, 1014).IsExpanded);
        }

        // A state kept as every row in display order (as older versions kept it) gives the same
        // tree, every address in it, and collapsing an address drops its rows.
        var settings = next.Get<ISettingsService>();
        // Writes the whole visible row list into the saved state and stores it as the State
        // property before a third run starts on the same folder.
        settings.State.MainViewState.OpenedTree = AppRun.OnUi(() => tree.Tree.ToList());
        settings.Storage.SaveAppProperty((int)AppPropertyInd.State, JsonSerializer.Serialize(settings.State));
        using var last = AppRun.Start(appData);
        last.WaitForRoute("//Main");
        var rebuilt = last.PageModel<MainViewModel>();
        Assert.Equal(before, Names(rebuilt));
        Toggle(rebuilt, Row(rebuilt, 0, 101));
        // After collapsing 101, no group row remains anywhere in the tree.
        Assert.DoesNotContain(AppRun.OnUi(() => rebuilt.Tree.ToList()), h => h.NumSelector == 1);
    }

    [Fact]
    public void DragAndDropReordersRowsAndChildren()
    {
        using var run = AppRun.Start();
        var vm = SignedInTree(run, "9001234567", 3);
        // Runs the four drag commands in the order a drag gesture raises them, all in one
        // UI-thread call.
        void Drag(HierarhicalItem row, HierarhicalItem target) => AppRun.OnUi(() =>
        {
            vm.ItemDraggedCommand.Execute(row);
            vm.ItemDraggedOverCommand.Execute(target);
            vm.ItemDroppedCommand.Execute(target);
            vm.ItemDropCompletedCommand.Execute(row);
        });

        // Dropping address 101 on 103, the first row, puts 101 first and moves the others down by
        // one.
        Drag(Row(vm, 0, 101), Row(vm, 0, 103));
        AppRun.WaitFor(() => vm.Tree[0].Id == 101, "the dropped address first");
        Assert.Equal("0:ул. Лесная, д. 12 | 0:ЖК «Северный парк», ул. Озёрная, д. 3 | 0:пр. Мира, д. 45, корп. 2 | footer", Names(vm));

        Toggle(vm, Row(vm, 0, 101));
        Toggle(vm, Row(vm, 1, 1012));
        var wicket = Row(vm, 2, 1012);
        // Dropping wicket 1012 on the second camera row of 1011 moves it to index 1 in its group,
        // between the two camera rows.
        Drag(wicket, Row(vm, 2, 1011, 10112));
        AppRun.WaitFor(() => wicket.Parent.Children.IndexOf(wicket) == 1, "the barrier moved in its group");
        Assert.Contains("1:Въезд | 2:Шлагбаум въезд, Въезд, общий план | 2:Калитка | 2:Шлагбаум въезд, Въезд, номера | 1:Выезд", Names(vm));
    }
}
