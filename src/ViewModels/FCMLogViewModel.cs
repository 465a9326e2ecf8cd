/*
 * Keeps a list of notification log items, ordered by descending Id and grouped by date, in step
 * with the notification service. The constructor fills the list from the service's current sorted
 * result. Later refreshes come from the pull-to-refresh command or from NotificationSyncCompleted
 * messages received between InitializeAsync and DisappearAsync. Each refresh runs on the main
 * thread and acts on the query state. A new OK response is merged into the bound collection in
 * place, so existing items are updated rather than recreated.
 */
using System.Collections.Specialized;
using RalriVel.Messages;

namespace RalriVel.ViewModels;

public partial class FCMLogViewModel : ViewModelBase
{
    private readonly INotificationService _notificationService;

    public FCMLogViewModel(INotificationService notificationService, INavigationService navigationService, ISettingsService settingsService)
        : base(navigationService, settingsService, true)
    {
        _notificationService = notificationService;

        var check = _notificationService.CheckSync(forceQuery: false);
        // Remembers the response stamp of the loaded data; RunSync merges only when an OK result
        // carries a different stamp.
        _lastSyncResponsed = check.Responsed;

        _items = new ObservableRangeCollection<FCMLogItem>(check.SortedList.Select(c => new FCMLogItem(c)));

        // Marks the first item of each run of equal local dates as a header; starting from
        // DateTime.MaxValue makes the first item a header.
        var last = DateTime.MaxValue;
        foreach (var item in _items)
        {
            if (item.CreatedLocalDate != last)
            {
                last = item.CreatedLocalDate;
                item.IsHeader = true;
            }
        }
    }

    #region Fields

    private readonly ObservableRangeCollection<FCMLogItem> _items;

    [ObservableProperty]
    private bool _isRefreshing;

    private DateTime _lastSyncResponsed;

    #endregion Fields
    #region Properties

    public ObservableRangeCollection<FCMLogItem> Messages => _items;

    public string PlaceholderText => _items.Count <= 0 ? "Нет уведомлений" : null;

    #endregion Properties
    #region Methods

    public override async Task InitializeAsync()
    {
        // WeakReferenceMessenger throws when the same recipient registers twice for one message
        // type, so each call here must be matched by the unregister in DisappearAsync.
        WeakReferenceMessenger.Default.Register<FCMLogViewModel, NotificationSyncCompleted>(this, (recipient, message) =>
            recipient.RunWork(() => RunSync()));
        // A sync that finished before the page appeared is applied too.
        RunWork(() => RunSync());

        await base.InitializeAsync();
    }

    public override async Task DisappearAsync()
    {
        WeakReferenceMessenger.Default.Unregister<NotificationSyncCompleted>(this);

        await base.DisappearAsync();
    }

    #endregion Methods
    #region Commands

    [RelayCommand]
    private void Sync()
    {
        IncrementSyncRotate();

        // Passes force: true on to CheckSync, unlike the initial and message-driven refreshes.
        RunWork(() => RunSync(force: true));

        IsRefreshing = false;
    }

    #endregion Commands

    #region Helpers

    private void RunSync(bool force = false)
    {
        // Posted to the main thread because SyncSource changes Messages and PlaceholderText, which
        // the view is bound to.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            var qs = _notificationService.CheckSync(force);
            _syncIsStarted = qs.State == WebResult.Process;

            // Every result other than OK and Process ends with ClearState; Process leaves the
            // state alone and only sets _syncIsStarted.
            switch (qs.State)
            {
                case WebResult.Error:
                    AlertMessage = qs.Message;
                    _notificationService.ClearState();
                    break;
                case WebResult.NeedUpdate:
                    AlertMessage = "Возможно, требуется обновление!";
                    _notificationService.ClearState();
                    break;
                case WebResult.NeedRegistration:
                    _notificationService.ClearState();
                    GoToLogin();
                    break;
                case WebResult.OK:
                    if (qs.Responsed != _lastSyncResponsed)
                    {
                        _lastSyncResponsed = qs.Responsed;
                        SyncSource(qs);
                    }
                    break;
                case WebResult.Process:
                    break;
                default:
                    _notificationService.ClearState();
                    break;
            }
        });
    }

    /// <summary>
    /// Merges the fresh list into Messages with two cursors, both lists ordered by descending Id. A
    /// fresh item with a larger Id than the current one is queued and inserted before it, equal Ids
    /// update the existing item, and a current item with a larger Id is missing from the fresh list
    /// and is removed. For example, Messages [5,3,2] and fresh [6,5,2] insert 6 before 5,
    /// synchronize 5 and 2, and remove 3, leaving [6,5,2].
    /// </summary>
    private void SyncSource(NotificationQueryState cs)
    {
        var removes = new List<FCMLogItem>();
        var appends = new List<FCMLogItem>();
        var freshs = cs.SortedList;

        DateTime last;

        int i = 0, j = 0;
        while (true)
        {
            // Messages exhausted: every fresh item not yet visited is appended at the end below.
            if (j >= Messages.Count)
            {
                appends.AddRange(freshs.Skip(i).Select(c => new FCMLogItem(c)));
                break;
            }

            if (i >= freshs.Count)
            {
                if (appends.Count >= 0)
                {
                    Messages.InsertRange(appends, j);
                    j += appends.Count;
                    appends.Clear();
                }
                // Fresh list exhausted: every item from position j on is removed.
                removes.AddRange(Messages.Skip(j));
                break;
            }

            var fresh = freshs[i];
            var current = Messages[j];

            if (current.Id < fresh.Id)
            {
                appends.Add(new FCMLogItem(fresh));
                i++;
                continue;
            }
            if (appends.Count >= 0)
            {
                Messages.InsertRange(appends, j);
                j += appends.Count;
                appends.Clear();
            }
            if (current.Id == fresh.Id)
            {
                current.Synchronize(fresh);
                i++;
                j++;
                continue;
            }
            removes.Add(current);
            j++;
        }
        if (removes.Count > 0)
        {
            // Removals are raised together as one Reset change.
            Messages.RemoveRange(removes, NotifyCollectionChangedAction.Reset);
        }
        if (appends.Count > 0)
        {
            Messages.AddRange(appends, NotifyCollectionChangedAction.Add);
        }

        // Headers are recomputed over the whole list because inserts and removals can change which
        // item starts a date; unlike in the constructor, items that no longer start one are
        // cleared.
        last = DateTime.MaxValue;
        foreach (var item in Messages)
        {
            if (item.CreatedLocalDate != last)
            {
                last = item.CreatedLocalDate;
                item.IsHeader = true;
            }
            else
            {
                item.IsHeader = false;
            }
        }
        // PlaceholderText depends on Count, so it is refreshed after the merge.
        OnPropertyChanged(nameof(PlaceholderText));
    }

    #endregion Helpers

}
