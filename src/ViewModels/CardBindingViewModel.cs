/*
 * Lists the bound payment cards taken from a BalanceInfo and lets the user delete a card or change
 * its autopayment role. Each command calls SetCardState, which sends the new state to the web
 * service under a 45-second cancellation source. On the main thread it then merges the returned
 * card list into Cards and mirrors each removal and addition in the BalanceInfo's CardBindings
 * list. DisappearAsync cancels the request still pending.
 */
using CommunityToolkit.Mvvm.Input;
using RalriVel.Infrastructure;
using RalriVel.Models;
using RalriVel.Services;

namespace RalriVel.ViewModels;

public partial class CardBindingViewModel: ViewModels.Base.ViewModelBase
{
    private readonly IWebService _webService;
    /// <summary>
    /// The request now in flight, or null; DisappearAsync cancels it.
    /// </summary>
    private CancellationTokenSource? _tokenSource;
    /// <summary>
    /// Static, so all instances share the lock used by DisposeToken.
    /// </summary>
    static Object locker = new Object();
    /// <summary>
    /// Kept after loading so that later changes to the card list are mirrored into its
    /// CardBindings.
    /// </summary>
    private BalanceInfo? _info;

    public CardBindingViewModel(IWebService webService, INavigationService navigationService, ISettingsService settingsService) : base(navigationService, settingsService, syncMonitor: false)
    {
        _webService = webService;
    }

    public override Task InitializeAsync()
    {
        if (QueryParams.TryGetValue("BalanceInfo", out object? info))
        {
            if (info is BalanceInfo balanceInfo)
            {
                _info = balanceInfo;
                // A null or empty CardBindings list leaves Cards empty.
                if(balanceInfo.CardBindings?.Count > 0)
                    foreach (var binding in balanceInfo.CardBindings)
                    {
                        Cards.Add(binding);
                    }
            }
        }

        return base.InitializeAsync();
    }

    public ObservableRangeCollection<CardBindingDTO> Cards { get; } = 
        new ObservableRangeCollection<CardBindingDTO>();

    public override Task DisappearAsync()
    {
        try
        {
            _tokenSource?.Cancel();
        }
        catch { }
        return base.DisappearAsync();
    }

    [RelayCommand]
    private async Task DeleteAsync(CardBindingDTO? card)
    {
        // Passing a null state asks the service to delete the binding.
        if (card != null)
            await SetCardState(card.CardBindingId, null);
    }

    [RelayCommand]
    private async Task MainAsync(CardBindingDTO? card)
    {
        if (card != null)
            await SetCardState(card.CardBindingId, AutopaymentTypes.Main);
    }

    [RelayCommand]
    private async Task SwitchAsync(CardBindingDTO? card)
    {
        // An active card (Main or Reserve) is switched off. A card that is off becomes Reserve if
        // another card is already Main, and becomes Main otherwise. For example, with A as Main
        // and B not used, switching B makes it Reserve.
        if (card != null)
            if (card.Autopayment != AutopaymentTypes.NotUsed)
                await SetCardState(card.CardBindingId, AutopaymentTypes.NotUsed);
            else if (Cards.Any(cb => cb.Autopayment == AutopaymentTypes.Main))
                await SetCardState(card.CardBindingId, AutopaymentTypes.Reserve);
            else
                await SetCardState(card.CardBindingId, AutopaymentTypes.Main);
    }

    private async Task SetCardState(string cardBindingId, AutopaymentTypes? state)
    {
        IsBusy = true;
        (WebResult result, string? msg, CardBindingDTO[]? cards) reply;
        using (CancellationTokenSource newCTS = new CancellationTokenSource(new TimeSpan(0, 0, 45)))
        {
            _tokenSource = newCTS;
            reply = await _webService.SetBindingStateAsync(cardBindingId, state, newCTS.Token);
            DisposeToken(newCTS);
        }
        Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
        {
            IsBusy = false;
            switch (reply.result)
            {
                case WebResult.NeedRegistration:
                    AlertMessage = "Необходима перерегистрация!";
                    break;
                case WebResult.NeedUpdate:
                case WebResult.Error:
                    AlertMessage = reply.msg;
                    break;
                case WebResult.OK:
                    // A null list with OK means no bindings remain, so every card is removed.
                    if(reply.cards == null)
                    {
                        // Iterating backwards keeps lower indexes valid while removing. The same
                        // index is removed from _info.CardBindings, which relies on both lists
                        // holding the same cards in the same order.
                        for (int i = Cards.Count - 1; i >= 0; i--)
                        {
                            Cards.RemoveAt(i);
                            _info!.CardBindings?.RemoveAt(i);
                        }
                    }
                    else
                        try
                        {
                            // Cards whose id is not in the reply are removed from both lists.
                            for (int i = Cards.Count - 1; i >= 0; i--)
                            {
                                string oldId = Cards[i].CardBindingId;
                                if (!reply.cards.Any(cb => cb.CardBindingId == oldId))
                                {
                                Cards.RemoveAt(i);
                                _info!.CardBindings?.RemoveAt(i);                                
                                }
                            }
                            // Unknown ids are appended to both lists. Known cards get their
                            // Autopayment updated in place and raise notifications for it and for
                            // IsMain and IsOn.
                            foreach (var card in reply.cards)
                            {
                                var oldCard = Cards.FirstOrDefault(cb => cb.CardBindingId == card.CardBindingId);
                                if (oldCard == null)
                                {
                                    Cards.Add(card);
                                    _info!.CardBindings!.Add(card);
                                }
                                else
                                {
                                    oldCard.Autopayment = card.Autopayment;
                                    oldCard.OnPropertyChanged(nameof(oldCard.Autopayment));
                                    oldCard.OnPropertyChanged(nameof(oldCard.IsMain));
                                    oldCard.OnPropertyChanged(nameof(oldCard.IsOn));
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            var m = ex.Message;
                        }    
                    break;
            }
        }
        );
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
