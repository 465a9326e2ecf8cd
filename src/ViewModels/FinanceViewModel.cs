/*
 * Shows the names of up to five recently opened addresses that have contracts, and opens the
 * balance page for one of them. The id list lives in FinanceViewState, taken from the settings
 * state. RunSync keeps those ids and the bound LastAddrs names aligned by index: it moves the last
 * opened id to the front and drops ids that are unknown or lack contracts. Refreshes run at
 * construction, on AddressSyncCompleted messages and on each later InitializeAsync.
 * InitializeAsync also handles an address returned by the address search under the key
 * FindAddress.
 */
using RalriVel.Messages;

namespace RalriVel.ViewModels;

public class FinanceViewState
{
    /// <summary>
    /// Address ids, most recently opened first; RunSync caps the list at five.
    /// </summary>
    public List<int> LastAddresses { get; set; } = new();
}

public partial class FinanceViewModel : ViewModelBase
{
    #region Fields

    private readonly FinanceViewState _state;
    private readonly IAddressService _addressService;
    /// <summary>
    /// Id that RunSync moves to the front of the list; 0 means none.
    /// </summary>
    private int _lastOpenedId;
    /// <summary>
    /// Blocks a second Select while one is running.
    /// </summary>
    private bool _openDisabled;

    #endregion Fields
    
    #region Constructor
    public FinanceViewModel(IAddressService addressService, INavigationService navigationService, ISettingsService settingsService)
        : base(navigationService, settingsService, false)
    {
        _state = settingsService.State.FinanceViewState;
        _addressService = addressService;
        RunWork(RunSync);

        WeakReferenceMessenger.Default.Register<FinanceViewModel, AddressSyncCompleted>(this, (recipient, message) =>
            recipient.RunSync());
    }

    #endregion Constructor

    #region Properties

    [ObservableProperty]
    private ObservableRangeCollection<string> _lastAddrs = new();

    public bool IsLastPresented => LastAddrs.Count > 0;

    #endregion Properties

    #region Commands

    [RelayCommand]
    private void Find()
    {
        if (IsBusy) return;

        NavigateTo("FindAddress", "BalanceFilter", new object());
    }

    [RelayCommand]
    private void Select(int ndx)
    {
        if (_openDisabled) return;
        _openDisabled = true;

        RunWork(() =>
        {
            try
            {
                // ndx comes from the name list; because RunSync keeps names and ids at the same
                // positions, it also indexes _state.LastAddresses.
                if (ndx >= 0 && ndx < LastAddrs.Count)
                {
                    var id = _state.LastAddresses[ndx];

                    if (_addressService.CheckSync().ByIdDict.TryGetValue(id, out var address))
                    {
                        _lastOpenedId = id;
                        NavigateTo("Balance", "Address", address);
                    }
                }
            }
            finally
            {
                _openDisabled = false;
            }
        });
    }

    #endregion Commands

    #region Override
    public override Task InitializeAsync()
    {
        if (IsInitialized)
        {
            // Returning from the search page: the chosen address is recorded as last opened, and
            // the balance page is opened after a 200 ms delay on a worker thread, without calling
            // the base initializer.
            if (QueryParams.TryGetValue("FindAddress", out var item)
                && item is Address address
                && address.EnableContracts)
            {
                _lastOpenedId = address.Id;
                // Cleared so a later appearance does not open the same address again.
                QueryParams.Clear();

                Task.Run(() =>
                {
                    Task.Delay(200).Wait();
                    NavigateTo("Balance", "Address", address);
                });

                return Task.CompletedTask;
            }
            RunSync();
        }
        return base.InitializeAsync();
    }

    #endregion Override

    #region Helpers

    private void RunSync()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            var addrs = _addressService.CheckSync().ByIdDict;

            var last = _state.LastAddresses;

            // With no opened id yet, the current front entry is adopted. Otherwise the opened id
            // is moved to the front, so [7,3,9] with 9 opened becomes [9,7,3], and the list is cut
            // back to five.
            if (_lastOpenedId == 0)
            {
                if (last.Count > 0) _lastOpenedId = _state.LastAddresses[0];
            }
            else
            {
                if (last.Count > 0)
                {
                    if (_state.LastAddresses[0] != _lastOpenedId)
                    {
                        _state.LastAddresses.Remove(_lastOpenedId);
                        _state.LastAddresses.Insert(0, _lastOpenedId);
                        while (_state.LastAddresses.Count > 5) _state.LastAddresses.RemoveAt(5);
                    }
                }
                else _state.LastAddresses.Insert(0, _lastOpenedId);
            }

            // last is the same list object as _state.LastAddresses. Entries that are missing or
            // lack contracts are removed, and i-- rechecks the same slot; names are written only
            // when they differ, to limit change notifications.
            for (int i = 0; i < last.Count; i++)
            {
                if (addrs.TryGetValue(last[i], out var item)
                    && item.EnableContracts)
                {
                    if (i < LastAddrs.Count)
                    {
                        if (LastAddrs[i] != item.Name) LastAddrs[i] = item.Name;
                    }
                    else LastAddrs.Add(item.Name);
                }
                else last.RemoveAt(i--);
            }

            // Names beyond the surviving id count are trimmed so both lists have equal length.
            int count = last.Count;
            while (count < LastAddrs.Count)
            {
                LastAddrs.RemoveAt(count);
            }
            OnPropertyChanged(nameof(IsLastPresented));

            if (last.Count > 0 && _lastOpenedId != last[0])
            {
                _lastOpenedId = last[0];
            }

            // Keeps _lastOpenedId equal to the front entry, or 0 when the list is empty, so the
            // next pass does not push back an id that was dropped.
            if (last.Count == 0) _lastOpenedId = 0;
            else if (_lastOpenedId != last[0]) _lastOpenedId = last[0];
        });
    }

    #endregion Helpers
}
