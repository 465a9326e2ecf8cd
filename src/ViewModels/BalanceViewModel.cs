/*
 * Loads and shows one address's balance, bonuses, contract details and an optional offer, and lets
 * the user accept the offer, refresh, or go on to payment or card binding. InitializeAsync takes
 * the address from the query parameters and starts a fetch. GetBalance and AcceptAsync each call
 * the web service under a 45-second CancellationTokenSource kept in _tokenSource, then post their
 * results to the main thread, where fields are updated and the derived properties are
 * re-announced. _syncSource records which trigger is running so that a repeated trigger is
 * dropped, and DisappearAsync cancels the pending request.
 */
using CommunityToolkit.Mvvm.Input;
using RalriVel.Models;
using RalriVel.Services;
using System.Text.Json;

namespace RalriVel.ViewModels;

public partial class BalanceViewModel: ViewModels.Base.ViewModelBase
{
    private readonly IWebService _webService;
    /// <summary>
    /// The request now in flight, or null. GetBalance treats a non-null value as busy and cancels
    /// that request instead of starting a new one.
    /// </summary>
    private CancellationTokenSource? _tokenSource;
    /// <summary>
    /// Static, so one lock is shared by every instance; it guards the compare-and-clear in
    /// DisposeToken.
    /// </summary>
    static Object locker = new Object();
    private Address? _addr;
    private BalanceInfo? _balanceInfo;
    private string? _statusMessage;
    /// <summary>
    /// True while the offer should be shown in place of the balance. A load sets it when an
    /// acceptable offer exists, and AcceptAsync clears it.
    /// </summary>
    private bool _showOffer = false;
    /// <summary>
    /// Trigger name ("appear" or "sync") of the GetBalance call running now; that call's finally
    /// block resets it to null.
    /// </summary>
    private string? _syncSource;

    public BalanceViewModel(IWebService webService, INavigationService navigationService, ISettingsService settingsService) : base(navigationService, settingsService, syncMonitor: false)
    {
        _webService = webService;
    }

    public override Task InitializeAsync()
    {
        if (QueryParams.TryGetValue("Address", out object? addr))
        {
            // Only an Address with a positive Id is taken; otherwise no fetch is started.
            if(addr is Address a && a.Id > 0)
            {
                _addr = a;
                OnPropertyChanged(nameof(AddressName));
                RunWork(async () =>
                {
                    await Task.Delay(200);
                    await GetBalance("appear");
                });
            }
        }

        return base.InitializeAsync();
    }

    public override Task DisappearAsync()
    {
        try
        {
            // Any exception from Cancel, such as one from a source that is already disposed, is
            // ignored.
            _tokenSource?.Cancel();
        }
        catch { }
        return base.DisappearAsync();
    }
    public string? AddressName => _addr?.Name;
    /// <summary>
    /// The form-wide busy state shows only while a request runs and no balance is displayed.
    /// </summary>
    public bool IsFormBusy => IsBusy && !BalanceEnabled;
    public bool OfferEnabled => _showOffer && OfferPresented;
    public bool OfferPresented => !string.IsNullOrEmpty(_balanceInfo?.OfferText);
    /// <summary>
    /// A null OfferId compares false, so the offer can be accepted only when its id is positive.
    /// </summary>
    public bool OfferAccept => _balanceInfo?.OfferId > 0;
    public string? OfferText => _balanceInfo?.OfferText;
    /// <summary>
    /// For example, after a load with offer text and OfferId 5, _showOffer is true and OfferEnabled
    /// is true, so BalanceEnabled stays false until the offer is accepted.
    /// </summary>
    public bool BalanceEnabled => _balanceInfo != null && !OfferEnabled;
    /// <summary>
    /// Status text is hidden while a request is running.
    /// </summary>
    public string? StatusMessage => IsBusy?null: _statusMessage;
    public decimal? Balance => _balanceInfo?.Balance;
    /// <summary>
    /// A bonus of 0 becomes null, so it displays the same as a missing value.
    /// </summary>
    public decimal? Bonuses => _balanceInfo?.Bonuses == 0 ? null: _balanceInfo?.Bonuses;
    public string? ContractInfo => _balanceInfo?.ContractInfo;
    public string? ContractInfo2 => _balanceInfo?.ContractInfo2;
    public string? ContractInfo3 => _balanceInfo?.ContractInfo3;
    /// <summary>
    /// The promise is converted to local time and kept only if it falls today or later; a date of
    /// yesterday yields null.
    /// </summary>
    public DateTime? PaymentPromise => _balanceInfo?.PaymentPromise == null ? null: _balanceInfo.PaymentPromise.Value.ToLocalTime() is DateTime dt&& dt>=DateTime.Today ? dt: null;

    [RelayCommand]
    private async Task AcceptAsync()
    {
        IsBusy = true;
        OnPropertyChanged(nameof(IsFormBusy));
        // Declared outside the using block so the main-thread callback can still read them after
        // the source is disposed.
        WebResult result;
        string? msg;
        using (CancellationTokenSource newCTS = new CancellationTokenSource(new TimeSpan(0, 0, 45)))
        {
            _tokenSource = newCTS;
            (result, msg, _) = await _webService.AcceptOfferAsync(_balanceInfo!.ResidentId, _balanceInfo.OfferId.GetValueOrDefault(), newCTS.Token);
            // Clears _tokenSource only if it still holds this source, so a newer request's source
            // is kept.
            DisposeToken(newCTS);
        }
        Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
        {
            IsBusy = false;
            OnPropertyChanged(nameof(IsFormBusy));
            switch(result)
            {
                case WebResult.OK:
                    // Clearing OfferId makes OfferAccept false, so the offer cannot be accepted
                    // again; its text remains and ShowOffer can still display it.
                    _balanceInfo!.OfferId = null;
                    break;
                case WebResult.NeedRegistration:
                    AlertMessage = "Необходима перерегистрация!";
                    // Returning here skips hiding the offer and refreshing the bindings.
                    return;
                // A cancelled request raises no alert but still hides the offer.
                case WebResult.Cancel:
                    break;
                default:
                    AlertMessage = msg;
                    break;
            }
            // Every result except NeedRegistration switches the view back to the balance.
            _showOffer = false;
            OnPropertyChanged(nameof(OfferEnabled));
            OnPropertyChanged(nameof(OfferPresented));
            OnPropertyChanged(nameof(OfferText));
            OnPropertyChanged(nameof(OfferAccept));
            OnPropertyChanged(nameof(BalanceEnabled));
            OnPropertyChanged(nameof(StatusMessage));
            OnPropertyChanged(nameof(Balance));
            OnPropertyChanged(nameof(Bonuses));
            OnPropertyChanged(nameof(ContractInfo));
            OnPropertyChanged(nameof(ContractInfo2));
            OnPropertyChanged(nameof(ContractInfo3));
            OnPropertyChanged(nameof(PaymentPromise));
            OnPropertyChanged(nameof(IsFormBusy));
        }
        );
    }

    private async Task GetBalance(string from)
    {
        // Drops a call whose trigger is already running, and drops a "sync" while an "appear" load
        // runs; pressing refresh during the first load returns at once.
        if (from == "sync" && _syncSource == "appear" || from == _syncSource)
            return;
        try
        {
            _syncSource = from;            
            // When another request is in flight, this call only cancels it and returns, so no
            // fetch starts from this call.
            if (_tokenSource != null)
            {
                try
                {
                    _tokenSource?.Cancel();
                }
                catch { }
                _syncSource = null;
                return;
            }
            // Bound properties are changed on the main thread, while this method itself may be
            // running elsewhere.
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
            {
                IsBusy = true;
                OnPropertyChanged(nameof(StatusMessage));
                OnPropertyChanged(nameof(IsFormBusy));
            });

            using (CancellationTokenSource newCTS = new CancellationTokenSource(new TimeSpan(0, 0, 45)))
            {
                // Serves both for cancellation from DisappearAsync and as the in-flight marker
                // checked above.
                _tokenSource = newCTS;
                var (result, msg, balance) = await _webService.GetBalanceInfoAsync(_addr!.Id, newCTS.Token);
                DisposeToken(newCTS);
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                {
                    IsBusy = false;
                    OnPropertyChanged(nameof(IsFormBusy));
                    // A message that starts with "Hidden:" becomes status text without its
                    // 7-character prefix ("Hidden:No data" becomes "No data"). Any other message
                    // leaves the status null.
                    _statusMessage = msg?.StartsWith("Hidden:")??false? msg[7..]: null;
                    switch (result)
                    {
                        case WebResult.NeedRegistration:
                            AlertMessage = "Необходима перерегистрация!";
                            // Returning here skips the offer and balance notifications; IsBusy was
                            // already cleared above.
                            return;
                        case WebResult.NeedUpdate:
                            AlertMessage = msg;
                            break;
                        case WebResult.Error:
                            // An error raises an alert only when its message was not already used
                            // as hidden status text.
                            if (_statusMessage == null && msg != null) 
                                AlertMessage = msg;
                            break;
                        case WebResult.OK:
                            // Only OK replaces the data, so an error keeps the previous balance on
                            // screen.
                            _balanceInfo = balance;
                            break;
                    }
                    // The offer opens by itself when it has both text and an acceptable id.
                    _showOffer = OfferPresented && OfferAccept;
                    OnPropertyChanged(nameof(OfferEnabled));
                    OnPropertyChanged(nameof(OfferPresented));
                    OnPropertyChanged(nameof(OfferText));
                    OnPropertyChanged(nameof(OfferAccept));
                    OnPropertyChanged(nameof(BalanceEnabled));
                    OnPropertyChanged(nameof(Balance));
                    OnPropertyChanged(nameof(Bonuses));
                    OnPropertyChanged(nameof(PaymentPromise));
                    OnPropertyChanged(nameof(ContractInfo));
                    OnPropertyChanged(nameof(ContractInfo2));
                    OnPropertyChanged(nameof(ContractInfo3));
                    OnPropertyChanged(nameof(StatusMessage));
                    OnPropertyChanged(nameof(IsFormBusy));
                });
            }
        }
        finally
        {
            // Runs on every exit, including exceptions, so a stale trigger name cannot block later
            // calls.
            _syncSource = null;
        }
    }

    [RelayCommand]
    public async Task SynchronizeAsync()
    {
        await GetBalance("sync");
    }

    [RelayCommand]
    public void Pay()
    {
        // Passes the loaded balance, which may be null, under the "BalanceInfo" key.
        NavigateTo("Pay", new object?[] { "BalanceInfo", _balanceInfo });
    }

    [RelayCommand]
    public void CardBinding()
    {
        // Uses the same "BalanceInfo" key that CardBindingViewModel.InitializeAsync looks up.
        NavigateTo("Binding", new object?[] { "BalanceInfo", _balanceInfo });
    }

    [RelayCommand]
    public void ShowOffer()
    {
        // With no offer text there is nothing to show.
        if (!OfferPresented)
            return;
        _showOffer = true;
        OnPropertyChanged(nameof(OfferEnabled));
        OnPropertyChanged(nameof(OfferPresented));
        OnPropertyChanged(nameof(OfferText));
        OnPropertyChanged(nameof(OfferAccept));
        OnPropertyChanged(nameof(BalanceEnabled));
        OnPropertyChanged(nameof(StatusMessage));
        OnPropertyChanged(nameof(Balance));
        OnPropertyChanged(nameof(Bonuses));
        OnPropertyChanged(nameof(ContractInfo));
        OnPropertyChanged(nameof(ContractInfo2));
        OnPropertyChanged(nameof(ContractInfo3));
        OnPropertyChanged(nameof(PaymentPromise));
    }

    private void DisposeToken(CancellationTokenSource source)
    {
        lock (locker)
        {
            // If a later request has already replaced _tokenSource, that newer source is left in
            // place.
            if (_tokenSource == source)
            {
                _tokenSource = null;
            }
        }
    }
}
