/*
 * Keeps a local list of claims in step with the server and runs claim create and cancel requests.
 * CheckSync decides whether a refresh is due (forced, interval passed or phone number changed),
 * marks the state Process and queues QueryClaimsAsync. That query and the create and cancel
 * actions all go through RunWork, so they run one after another in the order queued. The current
 * ClaimQueryState is swapped under _locker; create and cancel edit its list and dictionary in
 * place, while a query replaces them. Each finished operation publishes its result through
 * WeakReferenceMessenger.
 */
using CommunityToolkit.Mvvm.Messaging;
using RalriVel.Infrastructure;
using RalriVel.Messages;
using RalriVel.Models;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalriVel.Services;

public class ClaimService : IClaimService
{
    /// <summary>
    /// After a successful query the next one is due REQUEST_INTERVAL minutes after the response,
    /// after a failed one ERROR_INTERVAL minutes after it.
    /// </summary>
    private const int REQUEST_INTERVAL = 8; // minutes
    private const int ERROR_INTERVAL = 1; // minutes 
    private readonly ISettingsService _settingsService;
    private readonly IWebService _webService;
    /// <summary>
    /// True while a RunWork loop is draining _works; read and written only under _worksLocker.
    /// </summary>
    private bool _workerStarted;
    private readonly Queue<Func<Task>> _works = [];
    private readonly object _worksLocker = new();
    private readonly object _locker = new();
    private readonly ClaimServiceState _state;
    /// <summary>
    /// Current snapshot of the claim lists and query status; replaced as a whole under _locker,
    /// with its list kept in the reversed order set below.
    /// </summary>
    private ClaimQueryState _queryState;
    /// <summary>
    /// Last raw server response; an identical response skips parsing and storage sync. It starts
    /// null, and a phone change resets it to null.
    /// </summary>
    private string _claimJson;
    private string _phone;
    private DateTime _nextRequestTime;
    private readonly JsonSerializerOptions jsonOptions;

    public ClaimService(ISettingsService settingsService, IWebService webService)
    {
        _settingsService = settingsService;
        _state = settingsService.State.ClaimServiceState;
        // The converter lets Deserialize read the server's date format; these options are used
        // only for the claims query.
        jsonOptions = new JsonSerializerOptions { Converters = { new MSDateTimeJsonConverter() } };
        var db = settingsService.Storage;
        _webService = webService;
        _phone = settingsService.PhoneNumber;
        var claims = db.GetRecordList<Claim, int>(c => c.Id);
        var byIdDict = claims.ToDictionary(c => c.Id);
        // Reversed like the server list in QueryClaimsAsync; CreateClaim and CancelClaim insert
        // claims they did not find at index 0, so the front holds the latest additions.
        claims.Reverse();
        _queryState = new ClaimQueryState(WebResult.None, _state.LastQueried, _state.LastResponsed, null, claims, byIdDict);
        // For example LastResponsed 10:00 gives 10:08; with the default DateTime.MinValue the
        // first CheckSync finds the time passed and queries.
        _nextRequestTime = _state.LastResponsed.AddMinutes(REQUEST_INTERVAL);
    }

    /// <summary>
    /// Returns at once; the query itself runs later on the RunWork queue.
    /// </summary>
    public ClaimQueryState CheckSync(bool forceQuery = false)
    {
        var now = DateTime.Now;
        lock (_locker)
        {
            var queryState = _queryState;
            // While a query is in flight even a forced call or a phone change returns early; the
            // changed phone is noticed by the first call after that query publishes.
            if (queryState.State == WebResult.Process)
            {
                return _queryState;
            }

            bool phoneHasChanged = _phone != _settingsService.PhoneNumber;
            // For example _nextRequestTime 10:08, now 10:05, not forced and same phone: the state
            // is returned unchanged and nothing is queued.
            if (!(forceQuery || now > _nextRequestTime || phoneHasChanged))
            {
                return _queryState;
            }
            // Claims of the previous phone number are deleted from storage and the lists start
            // empty; the cached response goes too, so the next one is parsed. Responsed moves by 100
            // ticks (10 µs), so the new state differs from the old one even in time.
            if (phoneHasChanged)
            {
                _phone = _settingsService.PhoneNumber;
                _settingsService.Storage.RemoveAllRows<Claim>();
                _claimJson = null;
                queryState = new ClaimQueryState(
                    WebResult.Process, now, queryState.Responsed.AddTicks(100), null, new List<Claim>(), new Dictionary<int, Claim>());
            }
            else
            {
                queryState = new ClaimQueryState(
                    WebResult.Process, now, queryState.Responsed, null, queryState.SortedList, queryState.ByIdDict);
            }
            // Stored before the lock is released, so a concurrent CheckSync sees Process and does
            // not queue a second query.
            _queryState = queryState;
        }
        RunWork(async () => await QueryClaimsAsync());
        // Read again after the lock; usually the Process state, though the queued query may
        // already have replaced it.
        return _queryState;
    }

    /// <summary>
    /// Result is reported only through a ClaimNewCompleted message, never returned.
    /// </summary>
    public void CreateClaim(int addressId, ClaimSubtype subtype, string pin, string? comment = null)
    {
        RunWork(async () =>
        {
            // Requests time out after 30 seconds; the source is disposed when the action ends.
            using var cts = new CancellationTokenSource(30000);
            ClaimRunState runState;
            try
            {
                var (webResult, message, claim) = await _webService.CreateClaimAsync(addressId, subtype, pin, comment, cts.Token);
                if (webResult == WebResult.OK && claim is not null)
                {
                    _settingsService.Storage.SaveRec(claim);
                    lock (_locker)
                    {
                        var queryState = _queryState;
                        // The casts rely on the state holding a List and a Dictionary, as the
                        // constructor and QueryClaimsAsync create; editing them in place means
                        // every holder of this state object sees the change.
                        var list = (List<Claim>)queryState.SortedList;
                        var dict = (Dictionary<int, Claim>)queryState.ByIdDict;
                        var index = list.FindIndex(c => c.Id == claim.Id);
                        if (index >= 0)
                        {
                            list[index] = claim;
                        }
                        else
                        {
                            list.Insert(0, claim);
                        }
                        dict[claim.Id] = claim;
                    }
                    // BeginTime is compared with UtcNow, so it is taken as UTC. Example: 7500
                    // seconds gives 7500/3600 = 2 h and 7500%3600/60 = 5 min; 61 to 3660 seconds
                    // are shown in minutes only; 16 to 60 as "within a minute"; 15 or less keeps
                    // the server message.
                    var secondsToBegin = (int)(claim.BeginTime - DateTime.UtcNow).TotalSeconds;
                    if (secondsToBegin > 3660)
                    {
                        message = $"Заявка создана, но будет активирована через {secondsToBegin / 3600}ч. {secondsToBegin % 3600 / 60}мин.";
                    }
                    else if (secondsToBegin > 60)
                    {
                        message = $"Заявка создана, но будет активирована через {secondsToBegin / 60}мин.";
                    }
                    else if (secondsToBegin > 15)
                    {
                        message = "Заявка создана, но будет активирована в течение минуты";
                    }
                }
                // On a failed result claim may be null and the message is the server's.
                runState = new ClaimRunState(webResult, message, claim);
            }
            catch
            {
                // Any exception, including the 30 second timeout, gives this fixed message.
                runState = new ClaimRunState(WebResult.Error, "Ошибка. Возможно требуется обновление", null);
            }
            WeakReferenceMessenger.Default.Send(new ClaimNewCompleted(runState));
        });
    }

    public void CancelClaim(Claim claimToCancel)
    {
        RunWork(async () =>
        {
            using var cts = new CancellationTokenSource(30000);
            ClaimRunState runState;
            try
            {
                var (webResult, message, claim) = await _webService.CancelClaimAsync(claimToCancel.Id, cts.Token);
                if (webResult == WebResult.OK)
                {
                    if (claim is not null)
                    {
                        // The server's copy may lack the address name, so the local one is kept.
                        if (claim.AddressName is null)
                        {
                            claim.AddressName = claimToCancel.AddressName;
                        }
                        _settingsService.Storage.SaveRec(claim);
                        lock (_locker)
                        {
                            var queryState = _queryState;
                            var list = (List<Claim>)queryState.SortedList;
                            var dict = (Dictionary<int, Claim>)queryState.ByIdDict;
                            var index = list.FindIndex(c => c.Id == claim.Id);
                            if (index >= 0)
                            {
                                list[index] = claim;
                            }
                            else
                            {
                                list.Insert(0, claim);
                            }
                            dict[claim.Id] = claim;
                        }
                    }
                    else
                    {
                        // OK without a claim leaves storage and lists unchanged; the result then
                        // carries the claim the caller passed.
                        message = "Ошибка соединения, или заявка недоступна";
                    }
                }

                runState = new ClaimRunState(webResult, message, claim ?? claimToCancel);
            }
            catch
            {
                runState = new ClaimRunState(WebResult.Error, "Ошибка. Возможно требуется обновление", claimToCancel);
            }
            WeakReferenceMessenger.Default.Send(new ClaimCancelCompleted(runState));
        });
    }

    private async Task QueryClaimsAsync()
    {
        using var cts = new CancellationTokenSource(30000);
        ClaimQueryState aqs;
        try
        {
            // Starts from the Process state set by CheckSync, so its Queried time is carried into
            // the result.
            aqs = _queryState; // аяксовое состояние
            try
            {
                var (webResult, message, claimJson) = await _webService.GetClaimsAsync(cts.Token);
                if (webResult == WebResult.OK)
                {
                    // Same response as last time: only Responsed moves, the lists stay.
                    if (claimJson == _claimJson)
                    {
                        aqs = new ClaimQueryState(
                            webResult, aqs.Queried, DateTime.Now, null, aqs.SortedList, aqs.ByIdDict); // не изм
                        return;
                    }
                    // A deserialization failure goes to the catch below before _claimJson is set,
                    // so the same response is parsed again next time.
                    var claims = JsonSerializer.Deserialize<List<Claim>>(claimJson, jsonOptions)!;
                    _claimJson = claimJson;
                    var newByIdDict = claims.ToDictionary(a => a.Id);
                    // Compared with the old dictionary before reversing; unchanged claims are
                    // swapped for their old instances.
                    SyncStorage(aqs.ByIdDict, claims, newByIdDict);
                    // Reversed after SyncStorage, so the indices it used were in server order.
                    claims.Reverse();
                    aqs = new ClaimQueryState(webResult, aqs.Queried, DateTime.Now, null, claims, newByIdDict); // OK
                    return;
                }
                aqs = new ClaimQueryState(
                    webResult, aqs.Queried, DateTime.Now, message, aqs.SortedList, aqs.ByIdDict);
                return;
            }
            catch
            {
                aqs = new ClaimQueryState(
                    WebResult.Error, aqs.Queried, DateTime.Now, "Ошибка. Возможно требуется обновление", aqs.SortedList, aqs.ByIdDict);
                return;
            }
            finally
            {
                var finished = false;
                // Every path above ends here, so success, error and exception all publish a state.
                lock (_locker) // подключаем __queryState к аяксовому для дальнейшей работы
                {
                    _queryState = aqs;
                    finished = true;
                }
                if (finished)
                {
                    if (aqs.State == WebResult.OK)
                    {
                        // Only a success persists LastResponsed. Example: success at 10:00
                        // schedules 10:08, an error at 10:00 schedules 10:01.
                        _state.LastResponsed = aqs.Responsed;
                        _nextRequestTime = aqs.Responsed.AddMinutes(REQUEST_INTERVAL);
                    }
                    else
                    {
                        _nextRequestTime = aqs.Responsed.AddMinutes(ERROR_INTERVAL);
                    }
                    WeakReferenceMessenger.Default.Send(new ClaimSyncCompleted(aqs));
                }
            }
        }
        finally { }
    }

    /// <summary>
    /// Clears the message by setting the state to OK, keeping the times and lists; a query in
    /// flight is left to publish its own state.
    /// </summary>
    public void ClearState()
    {
        lock (_locker)
        {
            var queryState = _queryState;
            if (queryState.State == WebResult.Process)
                return;
            queryState = new ClaimQueryState(
                WebResult.OK, queryState.Queried, queryState.Responsed, null, queryState.SortedList, queryState.ByIdDict);
            _queryState = queryState;
        }
    }

    /// <summary>
    /// Works out which claims to add, update or remove and writes them in one Sync call. Example:
    /// old ids {1, 2}, new {2 changed, 3} gives add [3], update [2], remove [1].
    /// </summary>
    private void SyncStorage(IReadOnlyDictionary<int, Claim> oldDict, List<Claim> newList, Dictionary<int, Claim> newDict)
    {
        var db = _settingsService.Storage;
        var add = new List<Claim>();
        var update = new List<Claim>();
        for (var i = 0; i < newList.Count; i++)
        {
            var newClaim = newList[i];
            if (oldDict.TryGetValue(newClaim.Id, out var existingClaim))
            {
                // All ten fields equal counts as unchanged; any difference in one of them sends
                // the claim to update.
                if (newClaim.AddressId == existingClaim.AddressId && newClaim.Created == existingClaim.Created &&
                    newClaim.Subtype == existingClaim.Subtype && newClaim.Cancelled == existingClaim.Cancelled &&
                    newClaim.BeginTime == existingClaim.BeginTime && newClaim.EndTime == existingClaim.EndTime &&
                    newClaim.Validity == existingClaim.Validity && newClaim.Pin == existingClaim.Pin &&
                    newClaim.AddressName == existingClaim.AddressName && newClaim.Notes == existingClaim.Notes)
                {
                    // Reusing the old instance keeps references stable for code already holding
                    // them, and nothing is written for it.
                    newDict[newClaim.Id] = existingClaim;
                    newList[i] = existingClaim;
                    continue;
                }
                update.Add(newClaim);
            }
            else
            {
                add.Add(newClaim);
            }
        }
        // Old claims whose id is missing from the new response are removed from storage.
        var remove = oldDict.Values.Where(c => !newDict.ContainsKey(c.Id)).ToList();
        db.Sync(add, update, remove);
    }

    /// <summary>
    /// Only one loop runs at a time, and it awaits each action before the next one starts.
    /// _workerStarted is set and cleared under _worksLocker, so an action enqueued while the loop
    /// is ending is either dequeued by it or starts a new loop. Exceptions from an action are
    /// dropped so the loop keeps going.
    /// </summary>
    protected void RunWork(Func<Task> action)
    {
        lock (_worksLocker)
        {
            _works.Enqueue(action);
            if (_workerStarted)
            {
                return;
            }
            _workerStarted = true;
        }
        // The loop runs on the thread pool, so RunWork returns to the caller before any action
        // runs.
        Task.Run(async () =>
        {
            Func<Task>? work;
            while (true)
            {
                lock (_worksLocker)
                {
                    // Emptying the queue and clearing the flag in one lock is what lets the next
                    // RunWork start a new loop.
                    if (!_works.TryDequeue(out work))
                    {
                        _workerStarted = false;
                        break;
                    }
                }
                try
                {
                    await work();
                }
                catch { }
            }
        });
    }

}
