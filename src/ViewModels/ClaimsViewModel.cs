/*
 * Keeps a list of claims, grouped under date header rows, in step with the claim service. The
 * constructor fills the list from the service's current state and subscribes to create and cancel
 * results. InitializeAsync subscribes to sync results each time the page appears, and
 * DisappearAsync drops that subscription. InitializeAsync also acts on the query left by the page
 * it returns from: it records recent addresses or car numbers and starts creating or cancelling a
 * claim. Results come back as messages and are applied on the main thread, by UpdateClaim for
 * single claims and by RunSync and SyncSource for the whole list. IsWaitingNew is set when a
 * creation starts and cleared when its result arrives.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using RalriVel.Messages;
using RalriVel.Models;
using RalriVel.Services;
using RalriVel.ViewModels.Base;
using RalriVel.Infrastructure;

namespace RalriVel.ViewModels {
    public partial class ClaimsViewModel : ViewModelBase {
        private readonly ClaimsViewState _state;
        private readonly IClaimService _claimService;
        /// <summary>
        /// Response time of the last sync state merged into the list; RunSync merges again only
        /// when the service reports a different time.
        /// </summary>
        private DateTime _lastSyncResponsed;

        [ObservableProperty]
        private bool _isRefreshing;

        [ObservableProperty]
        private bool _isWaitingNew;

        [ObservableProperty]
        private bool _syncScrollToStart;

        [ObservableProperty]
        private ObservableRangeCollection<ClaimItem> _claims = [];

        #region ctor

        public ClaimsViewModel(IClaimService claimService, INavigationService navigationService, ISettingsService settingsService) :base(navigationService, settingsService, true) {
            _state = settingsService.State.ClaimsViewState;
            _claimService = claimService;

            // init
            var state = _claimService.CheckSync(true);
            // As in Sync, true makes the service query the server now, while the state it already
            // holds is shown at once.
            _lastSyncResponsed = state.Responsed;
            SyncSource(state);

            // subscribe
            WeakReferenceMessenger.Default.Register<ClaimsViewModel, ClaimNewCompleted>(this, (r, m) => {
                // These registrations are kept for the view model's lifetime, unlike the sync one,
                // so create and cancel results still reach the list while the page is hidden.
                r.RunWork(() => {
                    // add: true ends the wait for a new claim and lets a claim that is not yet
                    // listed be put at the top.
                    r.UpdateClaim(m.Value, true);
                });
            });
            WeakReferenceMessenger.Default.Register<ClaimsViewModel, ClaimCancelCompleted>(this, (r, m) => {
                r.RunWork(() => {
                    // A cancel result only updates a row that is already in the list.
                    r.UpdateClaim(m.Value);
                });
            });
        }

        public override Task InitializeAsync() {
            // subscribe
            WeakReferenceMessenger.Default.Register<ClaimsViewModel, ClaimSyncCompleted>(this, (r, m) => {
                // Registered on each appearance and removed in DisappearAsync, so full syncs are
                // applied only while the page is shown.
                r.RunWork(r.RunSync);
            });

            // inti on open page
            if (IsInitialized) {
                if (QueryParams.TryGetValue("FindAddress", out var a)) {
                    if (a is Address addr && addr.Id > 0) {
                        // lasts
                        _state.LastAddresses.Remove(addr.Id);
                        _state.LastAddresses.Insert(0, addr.Id);
                        while (_state.LastAddresses.Count > 5) {
                            _state.LastAddresses.RemoveAt(5);
                        }

                        if (addr.ClaimEnableCarNumber) {
                            // The query is cleared so the redirect is not repeated on return. The
                            // early return also skips RunSync.
                            QueryParams.Clear();
                            Task.Run(() => {
                                Task.Delay(200).Wait();
                                NavigateTo("ClaimNew", "Address", addr);
                            });
                            return Task.CompletedTask;
                        } else if (addr.ClaimEnablePinAndComment) {
                            // delayed
                            QueryCommentAndCreate(addr.Id);
                        } else if (addr.ClaimEnablePin) {
                            // A pin-only address creates the claim at once with an empty value and
                            // no comment; addresses allowing none of the three subtypes do
                            // nothing.
                            IsWaitingNew = true;
                            // create pin
                            _claimService.CreateClaim(addr.Id, ClaimSubtype.Pin, string.Empty, null);
                        }
                    }
                } else if (QueryParams.TryGetValue("Claim", out a)) {
                    if (a is Claim claim) {
                        // For a repeated claim, Pin holds the value to resend; for a car-number
                        // claim that is the car number, kept in LastCars like addresses.
                        var v = claim.Pin;
                        switch (claim.Subtype) {
                            case ClaimSubtype.CarNumber:
                                _state.LastCars.Remove(v);
                                _state.LastCars.Insert(0, v);
                                while (_state.LastCars.Count > 5) {
                                    _state.LastCars.RemoveAt(5);
                                }
                                IsWaitingNew = true;
                                // create car
                                _claimService.CreateClaim(claim.AddressId, claim.Subtype, v, null);
                                break;
                            case ClaimSubtype.Pin:
                                IsWaitingNew = true;
                                // create pin
                                _claimService.CreateClaim(claim.AddressId, claim.Subtype, v, null);
                                break;
                            case ClaimSubtype.PinAndComment:
                                // delayed
                                QueryCommentAndCreate(claim.AddressId);
                                break;
                        }
                    }
                } else if (QueryParams.TryGetValue("CancelClaim", out a)) {
                    if (a is ClaimItem item && !item.Cancelled) {
                        // UpdateClaim clears the flag when the ClaimCancelCompleted result for
                        // this id arrives.
                        item.IsBusy = true;
                        // start
                        _claimService.CancelClaim(item.Claim);
                    }
                }
            }
            // Also on the first open: a sync that finished before the page appeared is applied.
            RunWork(RunSync);

            return base.InitializeAsync();
        }

        public override Task DisappearAsync() {
            WeakReferenceMessenger.Default.Unregister<RalriVel.Messages.ClaimSyncCompleted>(this);
            return base.DisappearAsync();
        }

        #endregion

        [RelayCommand]
        private void Sync() {
            IncrementSyncRotate();

            // Pull to refresh asks the server at once, not only when the next query is due.
            _claimService.CheckSync(true);
            RunWork(RunSync);
            // The spinner stops right away; the refreshed list arrives later through
            // ClaimSyncCompleted.
            IsRefreshing = false;
        }

        [RelayCommand]
        private void Open(ClaimItem item) {
            NavigateTo("Claim", "Claim", item);
        }

        [RelayCommand]
        private void Create() {
            // Blocks a second creation until the pending one reports back.
            if (IsWaitingNew) return;
            // The address picked there comes back under the "FindAddress" key handled in
            // InitializeAsync.
            NavigateTo("FindAddress", "ClaimFilter", new object(), "Lasts", _state.LastAddresses);
        }

        #region methods

        private void RunSync() {
            // The state is read and the bound list is changed on the main thread.
            MainThread.BeginInvokeOnMainThread(() => {
                var state = _claimService.CheckSync(false);
                _syncIsStarted = state.State == WebResult.Process;

                switch (state.State) {
                    // The failure results show an alert where they have one, then clear the
                    // service state; Process leaves the state for a later ClaimSyncCompleted.
                    case WebResult.Error:
                        AlertMessage = state.Message;
                        _claimService.ClearState();
                        break;
                    case WebResult.Cancel:
                        AlertMessage = "Сервер не отвечает";
                        _claimService.ClearState();
                        break;
                    case WebResult.NeedRegistration:
                        _claimService.ClearState();
                        GoToLogin();
                        break;
                    case WebResult.NeedUpdate:
                        AlertMessage = "Возможно, требуется обновление!";
                        _claimService.ClearState();
                        break;
                    case WebResult.OK:
                        // list update or when first launch
                        if (state.Responsed != _lastSyncResponsed) {
                            _lastSyncResponsed = state.Responsed;
                            SyncSource(state);
                        }
                        break;
                    case WebResult.Process:
                        break;
                    default:
                        _claimService.ClearState();
                        break;
                }
            });
        }

        private void SyncSource(ClaimQueryState cs) {
            // can order by u.Id desc only
            var remove = new System.Collections.Generic.List<ClaimItem>();
            var insert = new System.Collections.Generic.List<ClaimItem>();

            // Both sequences are in descending Id order, so one pass with two cursors merges them:
            // index walks Claims, srcIndex walks the server list.
            var serverClaims = cs.SortedList;
            var index = 0;
            var srcIndex = 0;
            // Example: Claims [H,9,5], server [10,9,7]. The header is skipped and 10 is queued
            // before 9, then flushed to give [H,10,9,5]. 9 is synchronized, and 7 is queued before
            // 5. The server list then ends, so 7 is flushed to give [H,10,9,7,5], and 5 is
            // removed.
            while (true) {
                // List exhausted: the remaining server claims are appended after the loop.
                if (index >= Claims.Count) {
                    // add new srcIndex..^0
                    insert.AddRange(serverClaims.Skip(srcIndex).Select(c => new ClaimItem(c)));
                    break;
                }
                // Server exhausted: queued claims go before the current row, and every row from
                // there on, headers included, is removed.
                if (srcIndex >= serverClaims.Count) {
                    // insert
                    if (insert.Count >= 0) {
                        Claims.InsertRange(insert, index);
                        index += insert.Count;
                        insert.Clear();
                    }
                    // remove index..^0
                    remove.AddRange(Claims.Skip(index));
                    break;
                }
                var serverClaim = serverClaims[srcIndex];
                var item = Claims[index];

                // Headers are never matched against server claims; the second pass rebuilds them.
                if (item.IsHeader) {
                    index++;
                } else if (item.Id < serverClaim.Id) {
                    // insert
                    insert.Add(new ClaimItem(serverClaim));
                    // A smaller row id means the server claim is newer and missing from the list,
                    // so it is queued to go before this row.
                    srcIndex++;
                } else {    // progress
                    // Queued claims are placed before the current row to keep the order, and index
                    // moves past them.
                    if (insert.Count >= 0) {
                        Claims.InsertRange(insert, index);
                        index += insert.Count;
                        insert.Clear();
                    }
                    // An equal id updates the row in place, keeping the same item object.
                    if (item.Id == serverClaim.Id) {
                        // synchro
                        item.Synchronize(serverClaim);
                        srcIndex++;
                        index++;
                    } else {
                        // remove
                        remove.Add(item);
                        // A row whose id is larger than the current server claim is no longer on
                        // the server.
                        index++;
                    }
                }
            }

            // remove finish
            if (remove.Count > 0) {
                Claims.RemoveRange(remove, NotifyCollectionChangedAction.Reset);
            }
            // insert finish
            if (insert.Count > 0) {
                Claims.AddRange(insert, NotifyCollectionChangedAction.Add);
            }


            // sync headers
            ClaimItem? header = null;
            // Second pass: each run of claims with one CreateDate gets a single header in front. A
            // header left with no claims is dropped, and a header holding one claim takes that
            // claim's date.
            var headerIndex = 0;
            for (int i = 0; i < Claims.Count; i++) {
                var cl = Claims[i];
                if (cl.IsHeader) {
                    // A header directly after the previous header means the earlier one has no
                    // claims left; the later one is dropped and i steps back so the shifted row
                    // is not skipped.
                    if (header is null || headerIndex < i - 1) {
                        // first or all claims on this header remove
                        header = cl;
                        headerIndex = i;
                    } else {
                        Claims.RemoveAt(i);
                        i--;
                    }
                } else {
                    if (header is not null) {
                        // Example: [H(d1), a(d2), b(d2)]. a directly follows the header, so the
                        // header is re-dated to d2, and b then matches it.
                        if (cl.CreateDate == header.CreateDate) {
                            // belong to date header
                            continue;
                        } else if (headerIndex == i - 1) {
                            // only one claim on date, update date
                            header.ChangeHeaderDate(cl.Claim.Created);
                            continue;
                        }
                    }

                    // A claim whose date differs from a header that already has claims starts a
                    // new date group.
                    header = new(cl.Claim.Created);
                    headerIndex = i;
                    // Inserting at i pushes the claim to i + 1, so the next pass checks it
                    // against the new header, which has the same date.
                    Claims.Insert(i, header);
                }
            }
        }

        private void UpdateClaim(ClaimRunState runState, bool add = false) {
            MainThread.BeginInvokeOnMainThread(() => {
                var runClaim = runState.Value;
                ClaimItem? findItem = null;
                var claimDate = DateTime.MinValue;
                // Any creation result, failed or not, ends the wait so Create works again.
                if (add) IsWaitingNew = false;

                if (runClaim is not null) {
                    var t = runClaim.Created;
                    t = t.ToLocalTime();
                    // The claim's local calendar day, compared below with the first row's
                    // CreateDate to decide whether a new header is needed.
                    claimDate = t.Date;
                    // find
                    findItem = Claims.FirstOrDefault(c => c.Id == runClaim.Id);
                    if (findItem is not null) {
                        // reset busy state
                        findItem.IsBusy = false;
                    }
                }

                switch (runState.State) {
                    case WebResult.Error:
                        AlertMessage = runState.Message;
                        break;
                    case WebResult.NeedUpdate:
                        AlertMessage = "Возможно, требуется обновление!";
                        break;
                    case WebResult.Cancel:
                        AlertMessage = "Сервер не отвечает";
                        break;
                    case WebResult.NeedRegistration:
                        GoToLogin();
                        break;
                    case WebResult.OK:
                        if (runClaim is not null) {
                            if (findItem is not null) {
                                findItem.Synchronize(runClaim);
                            } else if (add) {
                                // A new claim not yet listed is the newest, so it goes to the top.
                                // It goes under the first row when that row has the same date;
                                // otherwise a new header is placed before it.
                                var tcl = new ClaimItem(runClaim);
                                if (Claims.Count == 0 || Claims[0].CreateDate != claimDate) {
                                    var dt = new ClaimItem(runClaim.Created);
                                    Claims.InsertRange(new ClaimItem[] { dt, tcl }, 0);
                                } else {
                                    // insert to header
                                    Claims.Insert(1, tcl);
                                }
                                
                                // Toggling, rather than setting true, makes each new claim raise a
                                // change that the view can react to.
                                SyncScrollToStart = !SyncScrollToStart;
                            }
                        }
                        // On success the service's message is shown as well; Process and other
                        // results change nothing here.
                        AlertMessage = runState.Message;
                        break;
                }
            });
        }

        private void QueryCommentAndCreate(int addrId) {
            RunWork(async () => {
                await Task.Delay(200);
                var comment = string.Empty;
                var prompt = "Не менее 6 символов";

                while (true) {
                    // The prompt comes back with the typed text until it has at least six
                    // characters, so "abc" is asked again and "abcdef" is accepted. A blank entry
                    // or cancel ends without creating a claim.
                    comment = DisplayPromptAsync("Обязательный комментарий", prompt, "OK", "Отмена", initialValue: comment).Result;
                    if (string.IsNullOrWhiteSpace(comment)) return;

                    if (comment.Length >= 6) break;
                    prompt = "Слишком короткий комментарий! Не менее 6 симв.";
                }

                IsWaitingNew = true;
                // The comment is sent with an empty value; the result arrives as
                // ClaimNewCompleted.
                _claimService.CreateClaim(addrId, ClaimSubtype.PinAndComment, string.Empty, comment);
            });
        }

        #endregion
    }
}
