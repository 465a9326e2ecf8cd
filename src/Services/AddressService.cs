using CommunityToolkit.Mvvm.Messaging;
using RalriVel.Messages;
using RalriVel.Models;
using System.Collections.Concurrent;
using System.Text.Json;

namespace RalriVel.Services;

/// <summary>
/// Сервис Адресов
/// для запросов списка адресов с сервера
/// </summary>
public class AddressService : IAddressService
{
    #region Constants

    /// <summary>
    /// Minutes until the next scheduled address query after a successful response.
    /// </summary>
    private const int ADDRESS_REQUEST_INTERVAL = 8;
    /// <summary>
    /// Minutes until retry after a failed or erroneous response, so errors are retried sooner than
    /// the normal interval.
    /// </summary>
    private const int ADDRESS_ERROR_INTERVAL = 1;

    #endregion

    #region Fields

    private readonly ISettingsService _settingsService;
    private readonly ConcurrentDictionary<int, Snapshot> _snapshots = new();
    private readonly IWebService _webService;
    private readonly AddressServiceState _state;
    private readonly DateTime _startDate = DateTime.Now;

    private AddressQueryState _addrQueryState;
    private string _addrJson;
    private string _phone;
    private DateTime _nextRequestTime;
    private CancellationTokenSource _addrCTS;
    private readonly object _locker = new();

    #endregion

    /// <summary>
    /// Конструктор
    /// </summary>
    public AddressService(ISettingsService settingsService, IWebService webService)
    {
        _settingsService = settingsService;
        _state = settingsService.State.AddressServiceState;
        IDBStorage storage = settingsService.Storage;
        _webService = webService;
        _phone = settingsService.PhoneNumber;

        List<Address> list = null;
        Dictionary<int, Address> dict = null;
        // UserData holds the last address JSON from the server; the same key is written in
        // QueryAddressesAsync.
        string addrJson = storage.GetProperty((int)AppPropertyInd.UserData)?.StringValue;
        if (!string.IsNullOrEmpty(addrJson))
        {
            try
            {
                // Any parse failure, or a duplicate Id in ToDictionary, is swallowed and leaves
                // the service with empty collections instead of failing construction.
                List<Address> addrList = JsonSerializer.Deserialize<List<Address>>(addrJson);
                Dictionary<int, Address> addrDict = addrList.ToDictionary(a => a.Id);
                // The dictionary is built before sorting; both share the same Address objects.
                addrList.Sort(CompareAddrByName);
                list = addrList;
                dict = addrDict;
                // Kept only when parsing succeeds, so a later identical server response is
                // recognised as unchanged.
                _addrJson = addrJson;
            }
#pragma warning disable CA1031
            catch { }
#pragma warning restore CA1031
        }
        if (list == null) { list = []; dict = []; }

        _addrQueryState = new AddressQueryState(WebResult.None,
            _state.AddressLastQueried, _state.AddressLastResponsed,
            null, list, dict);
        // Scheduling resumes from the saved response time; with the default MinValue the first
        // CheckSync queries at once.
        _nextRequestTime = _state.AddressLastResponsed.AddMinutes(ADDRESS_REQUEST_INTERVAL);
    }

    /// <summary>
    /// Проверка что нужна синхронизация списка адресов
    /// если требуется, запуск задачи синхронизации с сервером
    /// </summary>
    /// <param name="forceQuery">Принудительный запрос</param>
    /// <returns>Статус запроса адресов</returns>
    public AddressQueryState CheckSync(bool forceQuery = false)
    {
        DateTime now = DateTime.Now;
        lock (_locker)
        {
            // Проверка что номер телефона сменился
            bool isPhoneChanged = _phone != _settingsService.PhoneNumber;

            // Returns the cached state unless forced, overdue, or the phone number changed; the
            // comparison is strict, so exactly at the due time no query starts.
            if (!forceQuery && now <= _nextRequestTime && !isPhoneChanged)
                return _addrQueryState;

            AddressQueryState state = _addrQueryState;
            if (isPhoneChanged)
            {
                // Телефон сменился: обнулить адреса, запустить процесс обновления
                _phone = _settingsService.PhoneNumber;
                // Clearing the stored JSON guarantees the next response is treated as changed and
                // replaces the old phone's addresses.
                _addrJson = string.Empty;
                // Responsed is nudged forward so the new state differs from the previous one even
                // within the same tick.
                state = new AddressQueryState(WebResult.Process, now, state.Responsed.AddTicks(100), null, [], new Dictionary<int, Address>());
            }
            else
            {
                // Запустить процесс обновления
                if (state.State == WebResult.Process)
                    return _addrQueryState;
                // A query already in progress is not duplicated; otherwise the old lists stay
                // visible while refreshing.
                state = new AddressQueryState(WebResult.Process, now, state.Responsed, null, state.ByNameList, state.ByIdDict);
            }
            _addrQueryState = state;
        }
        // Runs outside the lock; the caller gets the Process state immediately and the result
        // arrives via AddressSyncCompleted.
        Task.Run(async () => { await QueryAddressesAsync(); });
        return _addrQueryState;
    }

    /// <summary>
    /// Получить снимок по камере
    /// </summary>
    /// <param name="camera">Камера</param>
    /// <returns>Снимок с камеры</returns>
    public Snapshot GetSnapshot(Camera camera)
    {
        // Snapshots are cached per camera Id for the service lifetime; a stored record is
        // reattached to the current Camera object.
        if (camera == null) return null;        // Это может быть по причине когда список камер получен но адреса ещё нет

        int id = camera.Id;
        if (!_snapshots.TryGetValue(id, out Snapshot snapshot))
        {
            snapshot = _settingsService.Storage.GetRecord<Snapshot>(id);
            if (snapshot == null)
                snapshot = new Snapshot(camera);
            else
                snapshot.Cam = camera;
            _snapshots[id] = snapshot;
        }
        return snapshot;
    }

    private static int CompareAddrByName(Address a, Address b) => string.Compare(a?.Name, b?.Name);

    /// <summary>
    /// Запрос информации об адресах с сервера (Задача)
    /// </summary>
    private async Task QueryAddressesAsync()
    {
        // Each query times out after 30 seconds.
        CancellationTokenSource cts = new(30000);
        // The newest query owns _addrCTS; a query replaced by a later one finds a different source
        // in finally and discards its result.
        _addrCTS = cts;

        AddressQueryState s = _addrQueryState;
        try
        {
            (WebResult, string, string) webResult = await _webService.GetAddressesAsync(cts.Token);

            if (webResult.Item1 == WebResult.OK)
            {
                // Проверить данные на отличия от предыдущих
                if (webResult.Item3 == _addrJson)
                {
                    // Нет отличий
                    s = new AddressQueryState(webResult.Item1, s.Queried, DateTime.Now, null, s.ByNameList, s.ByIdDict);
                    // Returning here still runs finally, which publishes this OK state and
                    // reschedules.
                    return;
                }

                List<Address> addrList = JsonSerializer.Deserialize<List<Address>>(webResult.Item3);
                // The JSON is stored only after it deserialises, so unreadable data is never
                // persisted, and only by the latest query, so a replaced one keeps nothing.
                if (_addrCTS != cts)
                    return;
                _addrJson = webResult.Item3;
                _settingsService.Storage.SaveAppProperty((int)AppPropertyInd.UserData, webResult.Item3);
                Dictionary<int, Address> addrDict = addrList.ToDictionary(a => a.Id);

                addrList.Sort(CompareAddrByName);
                s = new AddressQueryState(webResult.Item1, s.Queried, DateTime.Now, null, addrList, addrDict);
            }
            else
            {
                // Что-то пошло не так
                s = new AddressQueryState(webResult.Item1,
                    s.Queried, DateTime.Now, webResult.Item2, s.ByNameList, s.ByIdDict);
            }
        }
#pragma warning disable CA1031
        catch
#pragma warning restore CA1031
        {
            s = new AddressQueryState(WebResult.Error, s.Queried, DateTime.Now,
                "Ошибка. Возможно требуется обновление", s.ByNameList, s.ByIdDict);
        }
        finally
        {
            bool toSend = false;
            lock (_locker)
            {
                // Only the latest query publishes; stale results, for example after a phone
                // change, are dropped.
                if (_addrCTS == cts)
                {
                    _addrCTS = null;
                    _addrQueryState = s;
                    toSend = true;
                }
            }
            if (toSend)
            {
                if (s.State == WebResult.OK)
                {
                    _state.AddressLastResponsed = s.Responsed;
                    // Example: a response at 10:00 schedules the next query at 10:08, or 10:01
                    // after an error.
                    _nextRequestTime = s.Responsed.AddMinutes(ADDRESS_REQUEST_INTERVAL);
                }
                else
                {
                    _nextRequestTime = s.Responsed.AddMinutes(ADDRESS_ERROR_INTERVAL);
                }
                WeakReferenceMessenger.Default.Send(new AddressSyncCompleted(s));
            }
#pragma warning disable CA1031
            try { cts.Dispose(); } catch { }
#pragma warning restore CA1031
        }
    }

    /// <summary>
    /// Открыть шлагбаум
    /// </summary>
    /// <param name="id">Id адреса</param>
    /// <returns>Результат запроса, сообщение</returns>
    public async Task<(WebResult, string)> OpenBarrierAsync(int id)
    {
        // Проверки
        NetworkAccess current = Connectivity.NetworkAccess;
        // Local-only or no access means the server cannot be reached, so no request is sent.
        if (current == NetworkAccess.Local || current == NetworkAccess.None)
            return (WebResult.Error, "Отсутствует соединение!");

        (WebResult, string, object) result = await _webService.OpenBarrierAsync(id, CancellationToken.None);
        return (result.Item1, result.Item2);
    }

    /// <summary>
    /// Сброс состояния
    /// </summary>
    public void ClearState()
    {
        lock (_locker)
        {
            AddressQueryState s = _addrQueryState;
            // Sets the state to OK while keeping dates and lists, clearing any error message; a
            // query in flight is left to publish its own state.
            if (s.State == WebResult.Process)
                return;
            s = new AddressQueryState(WebResult.OK, s.Queried, s.Responsed, null, s.ByNameList, s.ByIdDict);
            _addrQueryState = s;
        }
    }
}
