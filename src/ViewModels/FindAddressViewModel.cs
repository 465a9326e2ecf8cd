/*
 * Lets the user pick an address from a searchable list and hands it back to the previous page
 * under the key FindAddress. The constructor takes the address service's lists sorted by name and
 * by id. ApplyQueryAttributes narrows the list for claim or balance use and can move recently used
 * addresses to the top. FindText then filters that list by name as the user types.
 */
using System.Collections.Generic;

namespace RalriVel.ViewModels;
public partial class FindAddressViewModel : ViewModelBase
{
    #region Constructor

    public FindAddressViewModel(IAddressService addressService, INavigationService navigationService, ISettingsService settingsService)
        : base(navigationService, settingsService, false)
    {
        _addressService = addressService;

        var sync = _addressService.CheckSync();
        _fullList = sync.ByNameList;
        _fullDict = sync.ByIdDict;
        _list = _fullList;
    }
    
   

    #endregion Constructor
    
    #region Fields

    private readonly IAddressService _addressService;
    private string _text;

    private IReadOnlyList<Address> _fullList;
    private IReadOnlyDictionary<int, Address> _fullDict;
    private IReadOnlyList<Address> _list;

    private const string keyFindedAddress = "FindAddress";
    #endregion Fields

    #region Properties

    public IReadOnlyList<Address> SourceList => _list;

    [ObservableProperty]
    private bool _forClaims;

    #endregion Properties

    #region Override

    public override void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        List<int>? lstLastId = null;
        bool forBalance = false;
       
        List<Address> newLst = new List<Address>();

        // Lasts is used only when it is a non-empty List<int>.
        if (query.TryGetValue("Lasts", out var lasts))
        {
            if (lasts is List<int> lst && lst.Count > 0)
            {
                lstLastId = lst;
            }
        }

        // ClaimFilter is checked first, so BalanceFilter is ignored when both keys are present;
        // only a non-null value turns a filter on.
        if (query.TryGetValue("ClaimFilter", out var claimsfound))
        {
            if (claimsfound != null)
            {
                ForClaims = true;
                // Claims mode keeps addresses that allow at least one claim kind; the same test,
                // and the balance one below, is repeated for recent ids.
                _fullList = _fullList.Where(a => a.ClaimEnableCarNumber || a.ClaimEnablePin || a.ClaimEnablePinAndComment).ToList();
                _list = _fullList;
            }
        }
        else if (query.TryGetValue("BalanceFilter", out var balancefound))
        {
            if (balancefound != null)
            {
                forBalance = true;
                _fullList = _fullList.Where(a => a.EnableContracts).ToList();
                _list = _fullList;
            }
        }
        

        if (lstLastId?.Count > 0)
        {
            foreach (var id in lstLastId)
            {
                if (_fullDict.TryGetValue(id, out var addr))
                {
                    if ((!ForClaims || addr.ClaimEnableCarNumber || addr.ClaimEnablePin || addr.ClaimEnablePinAndComment) &&
                        (!forBalance || addr.EnableContracts))
                    {
                        newLst.Add(addr);
                    }
                }
            }
        }
        // Recent addresses are pinned only when more than ten remain and at least one recent id
        // passes the filter. For example, 12 addresses and Lasts [4,8] give [4, 8, separator, the
        // other ten].
        if(_fullList.Count > 10 && newLst.Count > 0)
        {
            newLst.Add(_separator);

            var lst = _fullList.Where(a => !lstLastId.Contains(a.Id));
            newLst.AddRange(lst);

            _fullList = newLst;
            _list = _fullList;
        }
        OnPropertyChanged(nameof(SourceList));
        query.Clear();
    }

    #endregion Override

    #region Command
    [RelayCommand]
    private void SelectAddress(Address item)
    {
        // Only addresses with a positive Id are returned; a null item does nothing.
        if (item?.Id > 0)
        {
            GoBack(keyFindedAddress, item);
        }
    }
    #endregion Command
    #region Properties
    public string FindText
    {
        get => _text;
        set
        {
            if (value != _text)
            {
                _text = value;
                OnPropertyChanged(nameof(FindText));
                // Blank text or text of fewer than three characters restores the full list,
                // raising a change only if a filtered list was showing.
                if (string.IsNullOrWhiteSpace(_text) || _text.Length <= 2)
                {
                    if (!ReferenceEquals(_list, _fullList))
                    {
                        _list = _fullList;
                        OnPropertyChanged(nameof(SourceList));
                    }
                }
                else
                {
                    // Case-insensitive substring match; addresses with a null Name never match.
                    _list = _fullList.Where(a => a.Name?.Contains(value, StringComparison.OrdinalIgnoreCase) ?? false).ToList();
                    OnPropertyChanged(nameof(SourceList));
                }
            }
        }
    }

    /// <summary>
    /// Shared divider row placed between recent and other addresses; its Name is 100 dots.
    /// </summary>
    private static readonly Address _separator = new() { Name = new string('.', 100) };

    #endregion Properties
}
