/*
 * Keeps the main screen's addresses, barrier groups and barriers as one flat observable list,
 * where an expanded row is followed by its visible children, and keeps that list in step with the
 * address service. The constructor builds the first list from saved state and the service's
 * current answer in FirstSync. Later answers arrive through RunSync, which hands them to SyncTree
 * only when the response stamp has changed. Expanding, collapsing, drag-and-drop and GoToAddress
 * edit Tree; for groups and barriers, drag-and-drop also edits the owning Children list so the
 * saved hierarchy matches what is shown. Most work is queued with RunWork, and collection changes
 * are marshalled to the main thread. Scrolling records the visible window, which drives snapshot
 * refreshes and the scroll position restored on the next start.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.Specialized;
using System.Diagnostics;
using RalriVel.Messages;
using RalriVel.Models;
using RalriVel.Services;
using RalriVel.ViewModels.Base;
using RalriVel.Infrastructure;

namespace RalriVel.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Upper bound on address rows (NumSelector 0) in Tree. FirstSync and SyncTree stop adding
    /// addresses once it is reached, and GoToAddress evicts the bottom address to stay within it.
    /// </summary>
    const int TREE_ADDRESS_LIMIT = 5;

    private readonly IAddressService _addressService;
    private readonly IVideoService _videoService;

    /// <summary>
    /// Persisted view state from the settings service; TopIndex written by ScrolledTo and
    /// OpenedTree saved by SaveState are read back by InitializeAsync and FirstSync.
    /// </summary>
    private readonly MainViewState _state;
    /// <summary>
    /// Responsed stamp of the last server answer applied to Tree; RunSync skips an OK answer
    /// carrying the same stamp, so an unchanged answer does not touch the rows.
    /// </summary>
    private DateTime _lastSyncResponsed;

    /// <summary>
    /// True when at least one address in the last answer has barriers; when false, Tree is reduced
    /// to the single selector 3 row.
    /// </summary>
    private bool _hasBarriers;
    /// <summary>
    /// Clamped first and last row indices of the last refresh window, reused for forced snapshot
    /// refreshes on return to the page and on pull to refresh.
    /// </summary>
    private int _firstIndex;
    private int _lastIndex;

    [ObservableProperty]
    private bool _isRefreshing;

    [ObservableProperty]
    private ObservableRangeCollection<HierarhicalItem> _tree;

    [ObservableProperty]
    private string _currTitle;

    public MainViewModel(IAddressService addressService,
        IVideoService videoService,
        INavigationService navigationService,
        ISettingsService settingsService) : base(navigationService, settingsService)
    {
        _addressService = addressService;
        _videoService = videoService;

        // Tree must exist before FirstSync fills it, so the backing field is assigned directly in
        // the constructor.
        _tree = new ObservableRangeCollection<HierarhicalItem>();
        _state = settingsService.State.MainViewState;

        // Builds the tree synchronously from saved state, so the first layout already has rows;
        // _state must be assigned before this call.
        FirstSync();

        //Messages
        WeakReferenceMessenger.Default.Register<MainViewModel, SaveState>(this, (r, sv) =>
        {
            // The save request stays registered after the page disappears, because DisappearAsync
            // unregisters only AddressSyncCompleted.
            r.SaveState(sv.Value);
        });
    }

    public override Task InitializeAsync()
    {
        // Each appearance subscribes again to sync completions, and DisappearAsync removes the
        // subscription, so a hidden page does not rebuild its tree.
        WeakReferenceMessenger.Default.Register<MainViewModel, AddressSyncCompleted>(this, (r, sv) =>
        {
            RunWork(() => r.RunSync());
        });
        // Returning to an already initialized page: jump to an address picked on the search page,
        // force a snapshot refresh of the last visible window, then apply any newer server answer.
        if (IsInitialized)
        {
            if (QueryParams.TryGetValue("FindAddress", out var obj))
                if (obj is Address addr)
                    RunWork(() => GoToAddress(addr));
            RunWork(() => RefreshCamsByScroll(_firstIndex, _lastIndex, true));
            RunWork(RunSync);
        }
        else
        {
            // On first appearance the tree was built by the constructor, so the view only needs to
            // restore the saved scroll position and apply a server answer that came before it
            // appeared.
            if (_state.TopIndex > 0)
                WeakReferenceMessenger.Default.Send(new ScrollToAddress(_state.TopIndex));
            RunWork(RunSync);
        }
        return base.InitializeAsync();
    }
    public override Task DisappearAsync()
    {
        WeakReferenceMessenger.Default.Unregister<AddressSyncCompleted>(this);
        return base.DisappearAsync();
    }
    private void SaveState(AppState state)
    {
        // Before the first appearance nothing is saved. Only address rows are stored; their
        // Children lists carry the groups, barriers and expanded flags that FirstSync restores.
        if (!IsInitialized) return;
        state.MainViewState.OpenedTree = [.. Tree.Where(hi => hi.NumSelector == 0)];
    }

    public override void ScrolledTo(string token, int firstPos, int lastPos)
    {
        base.ScrolledTo(token, firstPos, lastPos);
        // Remembered so the next start can scroll back to this row.
        _state.TopIndex = firstPos;
        RunWork(() => RefreshCamsByScroll(firstPos, lastPos));
    }
    public bool IsNewCourse => SettingsService.State.IsNewCourse;

    public void ResetCourse()
    {
        SettingsService.State.IsNewCourse = false;
    }
    #region Commands

    [RelayCommand]
    private void ExpandOrCollapse(HierarhicalItem item)
    {
        // Null rows and barrier rows (NumSelector above 1) have nothing to toggle.
        if (item is null || item.NumSelector > 1) return;
        RunWork(() =>
        {
            // The only address row cannot be collapsed, so a single address keeps its rows
            // visible.
            if (item.NumSelector == 0 && item.IsExpanded)
            {
                int count = Tree.Count(hi => hi.NumSelector == 0);
                if (count == 1) return;
            }
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    IsBusy = true;
                    // Visible descendants are collected before the flag flips. On collapse they
                    // are the rows to remove; on expand they are the rows to insert, including the
                    // rows of groups left expanded earlier.
                    List<HierarhicalItem> lst = [];
                    AddAllVisibleChildren(lst, item);
                    if (item.IsExpanded)
                        Tree.RemoveRange(lst, NotifyCollectionChangedAction.Reset);
                    else
                    {
                        int ndx = Tree.IndexOf(item);
                        // Inserted right after the item so children follow their parent in the
                        // flat list.
                        Tree.InsertRange(lst, ndx + 1);
                    }
                    item.IsExpanded = !item.IsExpanded;
                }
                finally
                {
                    IsBusy = false;
                }
            });
        });
    }
    [RelayCommand]
    private void Sync()
    {
        IncrementSyncRotate();
        RunWork(() => RefreshCamsByScroll(_firstIndex, _lastIndex, true));
        // Pull to refresh asks the server at once, not only when the next query is due.
        _addressService.CheckSync(true);
        RunWork(RunSync);
        // Clears the pull-to-refresh indicator right away; the queued refresh and sync continue on
        // their own.
        IsRefreshing = false;
    }
    [RelayCommand]
    private void FindAddress()
    {
        NavigateTo("FindAddress");
    }
    [RelayCommand]
    private void PlayVideo(HierarhicalItem item)
    {
        // Only barrier rows with a camera snapshot play video. The address name shown on the video
        // page is found by walking up from the barrier and skipping a group row when the barrier
        // sits inside one.
        if (item.Snapshot is null || item.NumSelector != 2) return;
        RunWork(() => {
            HierarhicalItem? par = item.Parent;
            if (par is null) return;
            if (par.NumSelector == 1)
            {
                par = par.Parent;
                if(par is null) return;
            }
            NavigateTo("SnapshotVideo", "ItemToShow", item, "AddressName", par.Name);
        });
    }
    [RelayCommand]
    private async Task OpenAsync(HierarhicalItem item)
    {
        // OpenState acts as a guard: 0 means idle, -1 means a request is running and 1 means
        // success. Only an idle barrier row starts a request, so repeated taps during a request do
        // nothing.
        if (item is not null && item.NumSelector == 2 && item?.Item is not null 
            && item.Item is EBarrier barr && item.OpenState == 0)
        {
            // Set before the await so the guard holds while the request is in flight.
            item.OpenState = -1;
            var (result, msg) = await _addressService.OpenBarrierAsync(barr.Id);
            // The outcome is applied on the main thread. Every branch except OK returns the row to
            // 0 so the user can try again.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                switch (result)
                {
                    case WebResult.NeedUpdate:
                        item.OpenState = 0;
                        AlertMessage = "Возможно, требуется обновление!";
                        break;
                    case WebResult.NeedRegistration:
                        item.OpenState = 0;
                        NavigateTo("//Login?NeedReg=ok");
                        return;
                    case WebResult.OK:
                        item.OpenState = 1;
                        break;
                    case WebResult.Cancel:
                        item.OpenState = 0;
                        break;
                    default:
                        item.OpenState = 0;
                        AlertMessage = msg;
                        break;
                }
            });
        }
    }
    [RelayCommand]
    private void ItemDragged(HierarhicalItem? item)
    {
        // Dragging is refused when nothing could be reordered: an address when Tree has at most
        // two rows, or a group or barrier that is the only child of its parent.
        if (item is null || (item.NumSelector == 0 && Tree.Count <= 2) || ((item.NumSelector == 1 || item.NumSelector == 2) && (item.Parent?.Children.Count ?? 0) <= 1)) return;
        item.IsBeingDragged = true;
        _itemBeingDragged = item;
        // Before an address drag, every expanded address is collapsed so Tree holds only address
        // rows and the moved row carries no children with it. A group drag collapses its sibling
        // groups for the same reason. A barrier drag only hides the sibling snapshots.
        if (item.NumSelector == 0)
            foreach (var li in Tree.Where(a => a.NumSelector == 0 && a.IsExpanded).ToArray()){
                ExpandOrCollapse(li);
            }
        else if (item.NumSelector == 1)
            foreach (var li in item.Parent!.Children.Where(a => a.IsExpanded).ToArray()){
                ExpandOrCollapse(li);
            }
        else if (item.NumSelector == 2)
        {
            RunWork(() => { 
                MainThread.BeginInvokeOnMainThread(() => {
                    foreach (var li in item.Parent!.Children)
                        li.HideSnapshot = true; 
                });
            });
        }
    }
    #endregion
    #region dragging
    [RelayCommand]
    public void ItemDragLeave(HierarhicalItem item)
    {
        item.IsBeingDraggedOver = false;
    }
    [RelayCommand]
    public void ItemDraggedOver(HierarhicalItem? item)
    {
        if (item is null) return;
        //Определяем переносимый объект
        HierarhicalItem? dragged = _itemBeingDragged;
        // With no drag in progress, or while hovering over the dragged row itself, no drop marker
        // is shown.
        if (dragged is null || item == dragged) { item.IsBeingDraggedOver = false; return; }
        //Можем сразу определить - элементы до и после в списке переносимого?
        if (item.Parent == dragged.Parent) {
            item.IsBeingDraggedOver = true;
            return; 
        }
        //Конец переносимых группы? Для вертикального позиционирования списка 
        RunWork(() => {
            int ndxBeingDragged = Tree.IndexOf(dragged);
            int ndxTemp = Tree.IndexOf(item);
            // The row right after the last sibling is also valid and drops the item at the end of
            // its group. Example: a dragged group at index 2 with siblings at 2–4; the row at 5 is
            // accepted because Tree[4] has the same parent.
            if (ndxBeingDragged != -1 && ndxTemp != -1 && ndxTemp > ndxBeingDragged && Tree[ndxTemp - 1].Parent == dragged.Parent)
            {
                MainThread.BeginInvokeOnMainThread(() => { item.IsBeingDraggedOver = true; });
            }
            else
                MainThread.BeginInvokeOnMainThread(() => { item.IsBeingDraggedOver = false; });
        });
    }
    [RelayCommand]
    public void ItemDropped(HierarhicalItem? item)
    {
        // Drop events reach the target row, not the dragged one, so the drag flags on both rows
        // are cleared here.
        if (_itemBeingDragged is not null)
            _itemBeingDragged.IsBeingDragged = false;
        //Сначала обнаруживаем переносимый элемент, на *переносимые* элементы мы event-ов уже не получаем,
        // поэтому для мобильной платформы это неактуально - грязно-дополнительный код
        HierarhicalItem? curItem;
        if(item is not null)
            item.IsBeingDraggedOver = false;
        curItem = _itemBeingDragged;
        _itemBeingDragged = null;
        if (curItem is not null 
            && item is not null && curItem != item)
        {
            RunWork(() => {
                int ndxBeingDragged = Tree.IndexOf(curItem);
                int ndxBeingDraggedOver = Tree.IndexOf(item);
                // Dropping on the row just after the dragged one would leave it where it is, so
                // nothing moves.
                if (ndxBeingDragged != -1 && ndxBeingDraggedOver != -1
                    && ndxBeingDraggedOver != ndxBeingDragged + 1)
                {
                    int ndxTo = ndxBeingDraggedOver;
                    // Move removes the item before inserting it, so a target below the dragged row
                    // shifts up by one. Example: dragged at 2 and target at 5 give ndxTo 4, and
                    // the item lands just above the target.
                    if (ndxTo > ndxBeingDragged)
                        ndxTo--;
                    MainThread.BeginInvokeOnMainThread(() => {
                        // For sibling targets, groups and barriers are also reordered in the
                        // parent's Children. Addresses exist only as Tree rows, and their Tree
                        // order is what SaveState keeps.
                        if (curItem.Parent == item.Parent)
                        {
                            Tree.Move(ndxBeingDragged, ndxTo);
                            if (curItem.NumSelector > 0)
                                MoveItemInList(curItem.Parent!.Children, curItem, item);
                        }
                        else if (ndxBeingDraggedOver > ndxBeingDragged && Tree[ndxBeingDraggedOver - 1].Parent == curItem.Parent)
                        {
                            Tree.Move(ndxBeingDragged, ndxTo);
                            if (curItem.NumSelector > 0)
                                MoveItemInList(curItem.Parent!.Children, curItem, null);
                        }
                    });
                }
            });
        }
    }
    [RelayCommand]
    public void ItemDropCompleted(HierarhicalItem? item)
    {
        if (item is not null)
        {
            item.IsBeingDragged = false;
            item.IsBeingDraggedOver = false;
            // Barrier drags hid the sibling snapshots in ItemDragged; they are shown again here.
            if (item.NumSelector == 2)
            {
                RunWork(() => {
                    MainThread.BeginInvokeOnMainThread(() => {
                        foreach (var li in item.Parent!.Children)
                            li.HideSnapshot = false;
                    });
                });
            }
        }
    }
    #endregion
    #region Private

    private void RunSync()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // CheckSync reports the service's current query state. The call runs on the main
            // thread because the OK branch edits Tree.
            var aqs = _addressService.CheckSync();
            // _syncIsStarted is true only while the service reports Process.
            _syncIsStarted = aqs.State == WebResult.Process;

            switch (aqs.State)
            {
                // Each failure state shows its message where one exists and calls ClearState;
                // NeedRegistration sends the user to login instead of showing a message.
                case WebResult.Error:
                    AlertMessage = aqs.Message;
                    _addressService.ClearState();
                    break;
                case WebResult.Cancel:
                    AlertMessage = "Сервер не отвечает";
                    _addressService.ClearState();
                    break;
                case WebResult.NeedUpdate:
                    AlertMessage = "Возможно, требуется обновление!";
                    _addressService.ClearState();
                    break;
                case WebResult.NeedRegistration:
                    _addressService.ClearState();
                    GoToLogin();
                    break;
                case WebResult.OK:
                    // A stamp equal to that of the last applied answer means the tree is already
                    // up to date.
                    if (aqs.Responsed == _lastSyncResponsed) break;
                    _lastSyncResponsed = aqs.Responsed;
                    _hasBarriers = aqs.ByNameList.FirstOrDefault(a => a.Barriers.Count > 0) is not null;
                    SyncTree(aqs);
                    break;
                case WebResult.Process:
                    break;
                default:
                    _addressService.ClearState();
                    break;
            }
        });
    }

    private void SyncTree(AddressQueryState aqs)
    {
        // Without any barriers, a non-empty list is replaced by a single selector 3 row; an empty
        // Tree is left empty.
        if (!_hasBarriers)
        {
            if (Tree.Count > 0)
            {
                Tree.Clear();
                Tree.Add(new HierarhicalItem(0, null, 3));
            }
            return;
        }

        var dictAll = aqs.ByIdDict;
        List<HierarhicalItem> lstInvisible = [];
        var trees = Tree.Where(h => h.NumSelector == 0).ToArray();
        //1. Сначала пройдёмся ро дереву и отметим невидимые (нам пришло с сервера). Заоодно синхронизируем открытые
        foreach (var treeAddr in trees) {
            // An address the server no longer returns, or one that lost all its barriers, is
            // removed together with all its visible rows.
            if (!dictAll.TryGetValue(treeAddr.Id, out var addr) || addr.Barriers.Count == 0)
            {
                lstInvisible.Add(treeAddr);
                AddAllVisibleChildren(lstInvisible, treeAddr);
            } 
            else
            {
                // Collapsed addresses only receive the fresh Address object; their Children are
                // left as they are.
                treeAddr.Item = addr;
                if (treeAddr.IsExpanded)
                {
                    // Visible rows are collected before SyncLists changes Children. If the merge
                    // reports a change, these old rows are removed and the address is shown
                    // collapsed, so the flat list never shows rows that no longer match its
                    // children.
                    List<HierarhicalItem> toclose = [];
                    AddAllVisibleChildren(toclose, treeAddr);
                    var newAddr = BuildAddress(addr);
                    if(SyncLists(newAddr.Children, treeAddr.Children, treeAddr))
                    {
                        treeAddr.IsExpanded = false;
                        lstInvisible.AddRange(toclose);
                    }
                }
            }
        }
        //2. У дерева видимых убираем невидимых
        Tree.RemoveRange(lstInvisible, NotifyCollectionChangedAction.Reset);
        //3. Проверяем что есть на сервере, но отсутствует в дереве
        trees = [.. Tree.Where(h => h.NumSelector == 0)];
        int sum = trees.Length;
        // Tops Tree up to TREE_ADDRESS_LIMIT addresses in the server's name order, skipping those
        // already shown. dictAll.Count includes addresses without barriers, so this check only
        // rules out the case where nothing can be missing.
        if (sum < TREE_ADDRESS_LIMIT && dictAll.Count > sum)
        {
            List<HierarhicalItem> added = [];
            foreach (var a in aqs.ByNameList)
            {
                if(a.Barriers.Count > 0 && Array.FindIndex(trees, h => h.Id == a.Id) == -1)
                {
                    added.Add(BuildAddress(a));
                    if (++sum >= TREE_ADDRESS_LIMIT) break;
                }
            }
            // Inserted before the last row, which is the selector 3 row when the tree was built by
            // FirstSync.
            Tree.InsertRange(added, Tree.Count - 1);
        }
        //3. Нормализация: раскрываем первый адрес на сервере
        if(Tree.Count(hi => hi.NumSelector == 0) == 1)
        {
           var row = Tree.FirstOrDefault(hi => hi.NumSelector == 0);
           if (row is not null && !row.IsExpanded && row.Children.Count > 0)
                ExpandOrCollapse(row);
        }

    }
    private void FirstSync()
    {
        // OpenedTree holds the address rows saved by SaveState, with their nested Children.
        var oldTree = _state.OpenedTree;
        List<HierarhicalItem> newTree = [];
        List<HierarhicalItem> toRemoveInvalidGroups = [];
        List<HierarhicalItem> toRemoveInvalidBarriers = [];
        var aqs = _addressService.CheckSync();
        // Records the stamp so the first RunSync does not apply the same answer a second time.
        _lastSyncResponsed = aqs.Responsed;
        var dictAll = aqs.ByIdDict;

        var allAddresses = aqs.ByNameList;
        _hasBarriers = allAddresses.FirstOrDefault(a => a.Barriers.Count > 0) is not null;
        if (!_hasBarriers)
        {
            Tree.Add(new HierarhicalItem(0, null, 3));
            return;
        }

        int count = 0;
        // There are two restore paths. If the saved list has a group row or an address with no
        // children, each saved address is rebuilt from the server with BuildAddress and only the
        // expanded flags are copied. Otherwise the saved rows themselves are reused and reattached
        // to fresh data, keeping the user's order of groups and barriers.
        if (oldTree.Exists(h => h.NumSelector == 1 || (h.NumSelector == 0 && h.Children.Count == 0)))
        {
            HierarhicalItem? addr = null;
            Address? a = null;
            foreach (var srow in oldTree)
            {
                if (srow.NumSelector == 0 && dictAll.TryGetValue(srow.Id, out a) && a.Barriers.Count > 0)
                {
                    addr = BuildAddress(a);
                    addr.IsExpanded = srow.IsExpanded;
                    newTree.Add(addr);
                    if (addr.IsExpanded)
                    {
                        // The rebuilt address's own rows are shown, so collapsing removes them.
                        if (a.HasGroups)
                            foreach (HierarhicalItem gr in addr.Children)
                            {
                                newTree.Add(gr);
                                // A group stays open only if a saved group row with the same Id
                                // was expanded; group rows carry the Id of the first barrier of
                                // their group.
                                if (oldTree.Exists(h => h.NumSelector == 1 && h.Id == gr.Id && h.IsExpanded))
                                { 
                                    gr.IsExpanded = true;
                                    foreach (HierarhicalItem hi in gr.Children)
                                        newTree.Add(hi);
                                }
                            }
                        else
                            foreach (HierarhicalItem hi in addr.Children)
                                newTree.Add(hi);
                    }
                }
                // The counter also advances for saved addresses that were skipped as invalid, so
                // the limit counts saved address rows rather than restored ones; group and barrier
                // rows are not counted.
                if (srow.NumSelector == 0 && ++count >= TREE_ADDRESS_LIMIT) break;
            }
        }
        else
        {
            foreach (var addrRow in oldTree)
            {
                Address addr;
                if (dictAll.TryGetValue(addrRow.Id, out addr) && addr.Barriers.Count > 0)
                {
                    addrRow.Item = addr;
                    newTree.Add(addrRow);
                    foreach (var groupRow in addrRow.Children)
                    {
                        // An address's children are group rows, or barrier rows when the address
                        // has no groups; both carry a barrier Id, so both are matched against
                        // addr.Barriers. Rows whose barrier is gone are collected and removed
                        // after the loop, because a List cannot be changed while foreach runs over
                        // it.
                        var bar = addr.Barriers.FirstOrDefault(b => b.Id == groupRow.Id);
                        if (bar is null)
                        {
                            toRemoveInvalidGroups.Add(groupRow);
                            continue;
                        }
                        groupRow.Item = bar;
                        // Parent is reassigned to the reused address row, so walking up the
                        // hierarchy in PlayVideo and the drag checks reaches the row in Tree.
                        groupRow.Parent = addrRow;

                        // A nonzero CamId names this row's camera, and a fresh snapshot is taken
                        // for it; the snapshot is left untouched when that camera is no longer
                        // listed.
                        if (groupRow.CamId != 0)
                        {
                            var cam = bar.Cameras.FirstOrDefault(c => c.Id == groupRow.CamId);
                            if (cam is not null)
                                groupRow.Snapshot = _addressService.GetSnapshot(cam);
                        }

                        // Rows are added to the flat list only when every ancestor is expanded,
                        // which matches what AddAllVisibleChildren would produce.
                        if (addrRow.IsExpanded)
                            newTree.Add(groupRow);

                        foreach (var bRow in groupRow.Children)
                        {
                            var brr = addr.Barriers.FirstOrDefault(b => b.Id == bRow.Id);
                            if (brr is null)
                            {
                                toRemoveInvalidBarriers.Add(bRow);
                                continue;
                            }
                            bRow.Item = brr;
                            bRow.Parent = groupRow;
                            if (bRow.CamId != 0)
                            {
                                var cam = brr.Cameras.FirstOrDefault(c => c.Id == bRow.CamId);
                                if (cam is not null)
                                    bRow.Snapshot = _addressService.GetSnapshot(cam);
                            }
                            if (addrRow.IsExpanded && groupRow.IsExpanded)
                                newTree.Add(bRow);
                        }
                        if (toRemoveInvalidBarriers.Count > 0)
                        {
                            foreach (HierarhicalItem remRow in toRemoveInvalidBarriers)
                                groupRow.Children.Remove(remRow);
                            toRemoveInvalidBarriers.Clear();
                        }
                    }
                    if (toRemoveInvalidGroups.Count > 0)
                    {
                        foreach (HierarhicalItem remRow in toRemoveInvalidGroups)
                            addrRow.Children.Remove(remRow);
                        toRemoveInvalidGroups.Clear();
                    }
                }
                // On this path every saved row counts toward the limit, whether or not it was
                // restored.
                if (++count >= TREE_ADDRESS_LIMIT) break;
            }
        }

        // Remaining slots are filled, in name order, with server addresses that have barriers and
        // were not restored.
        if (count < TREE_ADDRESS_LIMIT)
        {
            foreach (var a in allAddresses)
                if (a.Barriers.Count > 0 && newTree.FindIndex(h => h.NumSelector == 0 && h.Id == a.Id) == -1)
                {
                    newTree.Add(BuildAddress(a));
                    if (++count >= TREE_ADDRESS_LIMIT) break;
                }
        }

        // The selector 3 row is appended last; SyncTree inserts new addresses before it.
        newTree.Add(new HierarhicalItem(0, null, selector: 3));
        Tree.AddRange(newTree, NotifyCollectionChangedAction.Add);

        //Нормализация: раскрываем первый адрес на сервере
        if (Tree.Count == 2)
        {
            var row = Tree[0];
            if (!row.IsExpanded && row.Children.Count > 0)
                ExpandOrCollapse(row);
        }
    }

    private void GoToAddress(Address addr)
    {
        int addrId = addr.Id;
        int ndx = -1, addr_cnt = 0, last_addr = -1;
        // Finds the target address's index, counts the address rows and remembers the last one,
        // which is the row evicted when the limit is reached.
        for (int i = 0; i < Tree.Count; i++)
        {
            var row = Tree[i];
            if (Tree[i].NumSelector == 0)
            {
                if (row.Id == addrId) ndx = i;
                addr_cnt++;
                last_addr = i;
            }
        }

        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (ndx < 0)
            {
                // At the limit, the bottom address and its visible rows are removed so the found
                // address can enter at the top without exceeding TREE_ADDRESS_LIMIT.
                if(addr_cnt >= TREE_ADDRESS_LIMIT)
                {
                    //Пытаемся свернуть дерево адресов
                    HierarhicalItem lastItem = Tree[last_addr];
                    if (lastItem.IsExpanded)
                    {
                        var buf = new HierarhicalItem[1];
                        buf[0] = lastItem;
                        List<HierarhicalItem> lst = new(buf);
                        AddAllVisibleChildren(lst, lastItem);
                        Tree.RemoveRange(lst, NotifyCollectionChangedAction.Reset);
                    } else
                        Tree.RemoveAt(last_addr);
                }

                Tree.Insert(0, BuildAddress(addr));
                // ScrollToAddress carries a Tree index for the view.
                WeakReferenceMessenger.Default.Send(new ScrollToAddress(0));
            }
            else
                WeakReferenceMessenger.Default.Send(new ScrollToAddress(ndx));
        });
    }
    /// <summary>
    /// Merges freshly built rows (src_list) into the rows already shown (dst_list) and keeps the
    /// order of existing rows. Rows match on Id, CamId and NumSelector, because a barrier with
    /// several cameras yields one row per camera with the same Id. Example: dst [b1/cam1, b2] and
    /// src [b2, b3] give dst [b2, b3] and return true.
    /// </summary>
    private bool SyncLists(List<HierarhicalItem> src_list, List<HierarhicalItem> dst_list, HierarhicalItem parent)
    {
        bool hasChanged = false;
        // Walked backwards so RemoveAt does not shift rows that are still to be visited.
        for (int i = dst_list.Count - 1; i >= 0; i--)
        {
            var dst = dst_list[i];
            var src = src_list.FirstOrDefault(h => h.Id == dst.Id && h.CamId == dst.CamId
                && h.NumSelector == dst.NumSelector);
            if (src is not null)
            {
                dst.Item = src.Item;
                dst.Snapshot = src.Snapshot;
                dst.CamId = src.CamId;
                // Group rows recurse into their barrier rows, and a change at any depth is
                // reported.
                if(dst.NumSelector == 1)
                    hasChanged |= SyncLists(src.Children, dst.Children, dst);
            }
            else
            {
                dst_list.RemoveAt(i);
                hasChanged = true;
            }
        }
        foreach (var src in src_list)
            if (dst_list.FirstOrDefault(h => h.Id == src.Id && h.CamId == src.CamId 
                && h.NumSelector == src.NumSelector) is null)
            {
                // New rows adopt the existing parent, because the fresh tree from BuildAddress has
                // its own root.
                src.Parent = parent;
                dst_list.Add(src);
                hasChanged = true;
            }
        return hasChanged;
    }
    /// <summary>
    /// Starts snapshot refreshes for camera rows in a window around the visible range.
    /// </summary>
    void RefreshCamsByScroll(int firstPos, int lastPos, bool force = false, int top = -1)
    {
        int maxPos = Tree.Count - 1;
        if (maxPos < 0) return;
        firstPos = Math.Min(Math.Max(firstPos, 0), maxPos);
        // lastPos + 1 also refreshes the row just below the visible range. Example: with 10 rows,
        // firstPos -3 and lastPos 12 become 0 and 9.
        lastPos = Math.Min(Math.Max(lastPos + 1, 0), maxPos);
        if (lastPos < firstPos) lastPos = firstPos;
        _firstIndex = firstPos;
        _lastIndex = lastPos;
        CancellationToken token = CancellationToken.None;
        DateTime now = DateTime.Now;
        // Without force, a snapshot queried within the last five seconds is skipped, so fast
        // scrolling does not request the same camera again and again.
        DateTime expired = now.AddSeconds(-5);
        int started = 0;
        for (int i = firstPos; i <= lastPos; i++)
        {
            Snapshot? sp = Tree[i].Snapshot;
            if (sp != null && !sp.IsLoading)
                if (force || !(sp.Queried > expired))
                {
                    // Callers here leave top at -1, so no cap applies.
                    if (top > 0 && ++started >= top) return;
                    // Queried and IsLoading are set before the background request starts, so
                    // overlapping calls skip this snapshot.
                    sp.Queried = now;
                    sp.IsLoading = true;
                    Trace.WriteLine($"{DateTime.Now:HH:mm:ss.fff} Refresh cam by scroll :{sp?.CameraID ?? 0} , pos={i}, force={force}");
                    // The refresh runs on the thread pool and is not awaited here.
                    Task.Run(async () => await _videoService.RefreshAsync(sp, token));
                }
        }
    }
    private void AddGroupBarriers(Address addr, HierarhicalItem parent, string? groupName)
    {
        // A blank groupName selects barriers with no group name; otherwise names match ignoring
        // case. A barrier without cameras gets one row with no snapshot, and a barrier with
        // cameras gets one row per camera.
        var bars = addr.GetCheckedBarriers();
        bool transparent = string.IsNullOrWhiteSpace(groupName);
        var items = parent.Children;
        foreach (var barr in bars)
        {
            if((transparent && string.IsNullOrWhiteSpace(barr.GroupName)) 
                || string.Compare(groupName, barr.GroupName, true) == 0)
            {
                if (barr.Cameras.Count == 0)
                    items.Add(new(barr.Id, barr, 2, parent, null));
                else
                    foreach (var cam in barr.Cameras)
                    {
                        items.Add(new(barr.Id, barr, 2, parent, _addressService.GetSnapshot(cam)));
                    }
            }
        }
    }
    /// <summary>
    /// Builds a detached address row with its children; nothing is added to Tree here.
    /// </summary>
    private HierarhicalItem BuildAddress(Address addr)
    {
        HierarhicalItem root = new(addr.Id, addr, 0);
        List<EBarrier> bars = addr.GetCheckedBarriers();
        if (!addr.HasGroups)
        {
            AddGroupBarriers(addr, root, null);
        }
        else
        {
            // Needs at least one checked barrier when HasGroups is true. Each pass makes a group
            // row from the barrier cur, whose Id and Item become the group's, then moves to the
            // first barrier in list order whose group name sorts after the current one, ignoring
            // case; a null name compares as a single space. Example: names A, A, B give groups A
            // and B, and the loop ends because no name sorts after B.
            EBarrier? cur = bars[0];
            do
            {
                HierarhicalItem groupItem = new(cur.Id, cur, 1, root);
                AddGroupBarriers(addr, groupItem, cur.GroupName);
                root.Children.Add(groupItem);
                string grName = cur.GroupName ?? " ";
                cur = bars.FirstOrDefault(b => string.Compare(b.GroupName, grName, true) > 0);
            }
            while (cur is not null);
        }
        return root;
    }
    /// <summary>
    /// Descends two levels, which covers address, group and barrier rows; grandchildren are
    /// included only under expanded children.
    /// </summary>
    void AddAllVisibleChildren(List<HierarhicalItem> list, HierarhicalItem item)
    { 
        foreach (var li in item.Children)
        {
            list.Add(li);
            if (li.IsExpanded && li.Children.Count > 0)
                list.AddRange(li.Children);
        }
    }
    /// <summary>
    /// Moves from to just before the before item, or to the end when before is null. Example: in
    /// [a,b,c,d], moving d before b inserts at 1 to give [a,d,b,c,d], ndxFrom shifts from 3 to 4,
    /// and the removal gives [a,d,b,c].
    /// </summary>
    private void MoveItemInList(List<HierarhicalItem> lst, HierarhicalItem from, HierarhicalItem? before = null)
    {
        int ndxFrom = lst.IndexOf(from);
        if (ndxFrom < 0) return;
        if(before is null)
        {
            if (ndxFrom < lst.Count - 1)
            {
                lst.RemoveAt(ndxFrom);
                lst.Add(from);
            }
        }
        else
        {
            int ndxTo = lst.IndexOf(before);
            // When the target is missing from this list or from already sits directly before it,
            // there is nothing to do.
            if (ndxTo < 0 || ndxTo == ndxFrom + 1) return;
            if (ndxTo < ndxFrom) ndxFrom++;
            lst.Insert(ndxTo, from);
            lst.RemoveAt(ndxFrom);
        }
    }
    /// <summary>
    /// The row picked up by ItemDragged; ItemDropped clears it.
    /// </summary>
    private HierarhicalItem? _itemBeingDragged;
    #endregion
}
