using System.Collections.Concurrent;
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using RalriVel.Messages;
using RalriVel.Models;

namespace RalriVel.Services;

/// <summary>
/// Обеспечивает синхронизацию входящих сообщений с сервером
/// </summary>
public class NotificationService : INotificationService
{
    /// <summary>
    /// Minutes between regular polls after a successful response.
    /// </summary>
    private const int REQUEST_INTERVAL = 5;

    /// <summary>
    /// Retry delay in minutes after a failed query, so failures are retried sooner than the regular
    /// poll.
    /// </summary>
    private const int ERROR_INTERVAL = 1;

    /// <summary>
    /// Получает данные об устройстве и доступе к настройкам
    /// </summary>
    private readonly ISettingsService _settingsService;

    /// <summary>
    /// Обеспечивает выполнение HTTP-запросов из C# кода
    /// </summary>
    private readonly IWebService _webService;

    /// <summary>
    /// JSON-опции
    /// </summary>
    private readonly JsonSerializerOptions jsonOptions;

    /// <summary>
    /// Указывает, запущен ли Worker
    /// </summary>
    private bool _workerStarted = false;

    /// <summary>
    /// Синхронизированное состояние сервиса
    /// </summary>
    private readonly NotificationServiceState _state;

    /// <summary>
    /// Состояние сервиса опроса сообщений
    /// </summary>
    private NotificationQueryState _queryState;

    /// <summary>
    /// JSON текущей коллекции сообщений
    /// </summary>
    /// <remarks>
    /// Данное поле хранит строку сообщений, пришедших с сервера, чтобы
    /// не выполнять повторный парсинг при получении такого же JSON'а в ответе
    /// </remarks>
    private string? _currJson = null;

    /// <summary>
    /// Номер телефона
    /// </summary>
    /// <remarks>
    /// Используется для проверки номера телефона и сравнения кэша текущего словаря сообщений
    /// </remarks>
    private string? _phone;

    /// <summary>
    /// Запланировано выполнение запроса
    /// </summary>
    private DateTime _nextRequestTime;

    /// <summary>
    /// Loads the stored log from the database and subscribes to FCM messages before any query runs,
    /// so the first state already holds the saved messages.
    /// </summary>
    public NotificationService(ISettingsService settingsService, IWebService webService)
    {
        _settingsService = settingsService;
        _webService = webService;
        _phone = settingsService.PhoneNumber;

        _state = settingsService.State.NotificationServiceState;

        // Конвертер MSDateTimeJsonConverter корректно разбирает оба формата без каких-либо настроек
        jsonOptions = new ()
        {
            Converters = { new Infrastructure.MSDateTimeJsonConverter() },
        };

        // Получение сообщений из БД

        var sortedList = settingsService.Storage.GetRecordList<FCMLog, int>(c => c.Id);
        // The dictionary is built before reversing so both collections share the same FCMLog
        // instances. ToDictionary throws on a duplicate Id.
        var byIdDict = sortedList.ToDictionary(c => c.Id);
        // Reversed to newest (highest Id) first. GetMessage's insertion keeps this descending
        // order.
        sortedList.Reverse();

        _queryState = new NotificationQueryState(
            WebResult.None,
            _state.LastQueried,
            _state.LastResponsed,
            null,
            sortedList,
            byIdDict);

        // Нельзя отправлять запрос, если сообщения не получены из БД (выше)
        _nextRequestTime = _state.LastResponsed.AddMinutes(REQUEST_INTERVAL);

        // Регистрация работы в фоне

        WeakReferenceMessenger.Default.Register<NotificationService, FCMSync>(
            this,
            (recipient, message) => Task.Run(() => recipient.FCMSync(message.Value))); // Task.Run ОБЯЗАТЕЛЬН

        // Messenger handlers run synchronously on the sender's thread. Task.Run moves the lock and
        // storage work off it. The messenger holds this recipient weakly, so the service has to be
        // kept alive elsewhere to keep receiving.
        WeakReferenceMessenger.Default.Register<NotificationService, FCMMessage>(
            this,
            (recipient, message) => Task.Run(() => recipient.GetMessage(message.Value))); // Task.Run ОБЯЗАТЕЛЬН
    }

    /// <summary>
    /// Возвращает состояние сервиса. Метод вызывает выполнение фонового запроса к серверу, если это необходимо
    /// </summary>
    /// <param name="forceQuery">Указывает, требуется ли опросить сервер независимо от параметров</param>
    /// <returns></returns>
    public NotificationQueryState CheckSync(bool forceQuery = false)
    {
        // Taken before the lock so every state built in this call carries the same timestamp.
        var now = DateTime.Now;

        lock (_locker)
        {
            // Состояние опрашивается: возвращаем текущее состояние
            if (_queryState.State == WebResult.Process)
            {
                // A query is already running; its result arrives through
                // NotificationSyncCompleted, so a second query is never started here.
                return _queryState;
            }

            // Невалидный номер телефона
            var phone = _settingsService.PhoneNumber;
            // With no phone number the log is wiped and an empty OK state is returned without
            // contacting the server. _phone is updated so a later number counts as a change.
            if (string.IsNullOrEmpty(phone))
            {
                _phone = phone;

                // Чистим кэш, т.к. это базовый рукавняк
                _settingsService.Storage.RemoveAllRows<FCMLog>();
                _currJson = null;

                var state = new NotificationQueryState(
                    WebResult.OK,
                    now,
                    now,
                    null,
                    new List<FCMLog>(),
                    new Dictionary<int, FCMLog>());

                _queryState = state;
                return state;
            }

            // The server is skipped only when the call is not forced, the interval has not elapsed
            // and the phone number is unchanged.
            var mustQuery = forceQuery || (now > _nextRequestTime);
            if (!(mustQuery || _phone != phone))
            {
                return _queryState;
            }

            // Бригадир может сменить работнику номер телефона
            if (_phone != phone)
            {
                _phone = _settingsService.PhoneNumber;

                // Чистим кэш, т.к. это базовый рукавняк
                _settingsService.Storage.RemoveAllRows<FCMLog>();
                _currJson = null;

                // Cached messages belong to the old number and are dropped. Responsed moves
                // forward by 100 ticks (10 µs), so it no longer equals the previous value.
                _queryState = new NotificationQueryState(
                    WebResult.Process,
                    now,
                    _queryState.Responsed.AddTicks(100),
                    null,
                    new List<FCMLog>(),
                    new Dictionary<int, FCMLog>());
            }
            else
            {
                // The Process state keeps the current list so readers still see the old messages
                // while the query runs.
                _queryState = new NotificationQueryState(
                    WebResult.Process,
                    now,
                    _queryState.Responsed,
                    null,
                    _queryState.SortedList,
                    _queryState.ByIdDict);
            }
        }

        // Started outside the lock. RunWork runs queued queries one after another, so they never
        // overlap.
        RunWork(async () => await QueryNotificationsAsync());

        return _queryState;
    }

    /// <summary>
    /// Whatever happens, finally publishes a final state and schedules the next request.
    /// </summary>
    private async Task QueryNotificationsAsync()
    {
        // 15000 ms gives a 15-second limit on the sync call; cancellation ends up in the catch as
        // an Error state.
        using var cts = new CancellationTokenSource(15000);

        // Starts as the Process state set by CheckSync. Each branch replaces it, and finally
        // publishes the result.
        var qs = _queryState;
        var token = _settingsService.FCMToken;

        try
        {
            // Отправка токена на сервер
            (var result, var message, var json) = await _webService.FCMSyncAsync(token, _settingsService.FCMSendedToken, cts.Token);
            if (result == WebResult.OK)
            {
                _settingsService.SaveFCMToken(token, null); // Токен доставлен без ошибок. Запоминаем факт успешной доставки
            }

            if (result != WebResult.OK)
            {
                // A failure keeps the previous messages. Responsed is set to now so the one-minute
                // retry counts from the failure.
                qs = new NotificationQueryState(result, qs.Queried, DateTime.Now, message, qs.SortedList, qs.ByIdDict);
                return;
            }

            // Нет смысла разбирать сообщения, если JSON не изменился
            // Событие NotificationSyncCompleted генерируется в finally
            // Соответственно, дата получения сообщений DateTime.Now, а не установленная в конструкторе
            if (json == _currJson)
            {
                qs = new NotificationQueryState(result, qs.Queried, DateTime.Now, null, qs.SortedList, qs.ByIdDict);
                return;
            }

            // A duplicate Id in the response makes ToDictionary below throw, which lands in the
            // catch.
            var list = JsonSerializer.Deserialize<List<FCMLog>>(json, jsonOptions)!;
            _currJson = json;

            var newDict = list.ToDictionary(a => a.Id);
            // SyncStorage may swap entries of list and newDict for the unchanged old instances, so
            // it runs before Reverse and before the state is built.
            SyncStorage(qs.ByIdDict, list, newDict);

            // Reversed to the same newest-first order the constructor produces.
            list.Reverse();
            qs = new NotificationQueryState(result, qs.Queried, DateTime.Now, null, list, newDict);
        }
        catch
        {
            // Any exception, including timeouts and parse errors, becomes an Error state that
            // keeps the previous messages.
            qs = new NotificationQueryState(WebResult.Error, qs.Queried, DateTime.Now, "Ошибка. Возможно требуется обновление", qs.SortedList, qs.ByIdDict);
        }
        finally
        {
            var success = false;
            lock (_locker)
            {
                _queryState = qs;
                success = true;
            }

            if (success)
            {
                if (qs.State == WebResult.OK)
                {
                    // Only a successful response is persisted. Example: a response at 10:00
                    // schedules the next poll for 10:05, while an error at 10:00 allows a retry at
                    // 10:01.
                    _state.LastResponsed = qs.Responsed;
                    _nextRequestTime = qs.Responsed.AddMinutes(REQUEST_INTERVAL);
                }
                else
                {
                    _nextRequestTime = qs.Responsed.AddMinutes(ERROR_INTERVAL);
                }

                // Sent outside the lock, so subscribers do not run while _locker is held.
                WeakReferenceMessenger.Default.Send(new NotificationSyncCompleted(qs));
            }
        }
    }

    /// <summary>
    /// Turns a finished state back into OK with no message, keeping the messages and timestamps.
    /// The next request time is not changed.
    /// </summary>
    public void ClearState()
    {
        lock (_locker)
        {
            var state = _queryState;

            // Запрос в процессе сам опубликует своё состояние
            if (state.State == WebResult.Process)
            {
                return;
            }

            state = new NotificationQueryState(
                WebResult.OK,
                state.Queried,
                state.Responsed,
                null,
                state.SortedList,
                state.ByIdDict);

            _queryState = state;
        }
    }

    /// <summary>
    /// An empty token is not stored, but a forced sync still runs.
    /// </summary>
    private void FCMSync(string token)
    {
        if (!string.IsNullOrEmpty(token))
        {
            _settingsService.SaveFCMToken(null, token);
        }

        CheckSync(true);
    }

    /// <summary>
    /// Новое сообщение получено через FCM
    /// </summary>
    /// <param name="msg">Сообщение из FCM</param>
    private void GetMessage(IReadOnlyDictionary<string, string> msg)
    {
        // Обязательные параметры
        if (!msg.TryGetValue("egdsid", out var egdsid) ||
            !msg.TryGetValue("title", out var title) ||
            !msg.TryGetValue("body", out var body) ||
            !msg.TryGetValue("egdspriority", out var egdspriority) ||
            !msg.TryGetValue("egdscreated", out var egdscreated))
        {
            // A message missing any required key is ignored without notice.
            return;
        }

        if (!int.TryParse(egdsid, out var egdsidInt) ||
            !long.TryParse(egdscreated, out var egdscreatedLong))
        {
            return;
        }

        // Created treats egdscreated as a DateTime tick count (100 ns units) in UTC.
        var newItem = new FCMLog
        {
            Id = egdsidInt,
            Title = title,
            Body = body,
            HighPriority = egdspriority == "high",
            Created = new DateTime(egdscreatedLong, DateTimeKind.Utc),
        };

        var now = DateTime.Now;

        NotificationQueryState? nqs = null;

        lock (_locker)
        {
            var qs = _queryState;
            // The casts rely on the state holding a List and a Dictionary, which every state built
            // in this class supplies.
            var byId = (Dictionary<int, FCMLog>)qs.ByIdDict;
            var sorted = (List<FCMLog>)qs.SortedList;

            if (byId.TryGetValue(newItem.Id, out var oldItem))
            {
                if (newItem.Title == oldItem.Title &&
                    newItem.Body == oldItem.Body &&
                    newItem.HighPriority == oldItem.HighPriority &&
                    newItem.Created == oldItem.Created)
                {
                    // An identical repeat delivery saves nothing and sends no notification.
                    return;
                }

                // Новый объект вместо изменённого, как в SyncStorage: иначе строка журнала не обновится
                byId[newItem.Id] = newItem;
                // oldItem comes from byId and is the same instance stored in sorted. That
                // shared-instance rule lets IndexOf find it.
                sorted[sorted.IndexOf(oldItem)] = newItem;
                _settingsService.Storage.SaveRec(newItem);
            }
            else
            {
                byId.Add(newItem.Id, newItem);

                // Inserts before the first smaller Id to keep descending order. Example: Ids
                // [9,5,2] plus 6 gives index 1, so the list becomes [9,6,5,2]. -1 means the list
                // is empty or every Id is larger, so the item is appended.
                var index = sorted.FindIndex(m => m.Id < newItem.Id);

                if (index < 0)
                {
                    sorted.Add(newItem);
                }
                else
                {
                    sorted.Insert(index, newItem);
                }

                _settingsService.Storage.SaveRec(newItem);
            }

            // Responsed moves 5 ms forward rather than to now, so the state differs from the
            // previous one. _nextRequestTime is left unchanged.
            nqs = new NotificationQueryState(
                WebResult.OK,
                qs.Queried,
                qs.Responsed.AddMilliseconds(5),
                null,
                sorted,
                byId);

            _queryState = nqs;
        }

        // nqs is never null here, because the only early return inside the lock exits the method.
        WeakReferenceMessenger.Default.Send(new NotificationSyncCompleted(nqs));
    }

    /// <summary>
    /// Выполняет запись сообщений с сервера
    /// </summary>
    /// <param name="oldDict">Открытые сообщения, находящиеся в коллекции</param>
    /// <param name="newList">Список сообщений, возвращаемый сервером</param>
    /// <param name="newDict">Словарь полученных сообщений</param>
    /// <remarks>Гарантируется, что все сообщения, переданные в аргументе <paramref name="newList"/>, будут в аргументе <paramref name="newDict"/></remarks>
    private void SyncStorage(IReadOnlyDictionary<int, FCMLog> oldDict, List<FCMLog> newList, Dictionary<int, FCMLog> newDict)
    {
        // Matches by Id. Changed rows are updated, new rows added, and rows the server no longer
        // returns are deleted. Unchanged rows keep their old instance, so references stay stable.
        var db = _settingsService.Storage;

        var add = new List<FCMLog>();
        var upd = new List<FCMLog>();
        for (int i = 0; i < newList.Count; i++)
        {
            var n = newList[i];
            if (oldDict.TryGetValue(n.Id, out var o))
            {
                if (n.Title != o.Title || n.Body != o.Body || n.HighPriority != o.HighPriority || n.Created != o.Created)
                {
                    upd.Add(n); // Объект изменился и обновляется в БД
                }
                else
                {
                    newDict[n.Id] = o; // Сохраняем ссылку на уже существующий объект
                    newList[i] = o;
                }
            }
            else
            {
                add.Add(n); // Новый объект добавляется в БД
            }
        }

        // newDict holds exactly the server's Ids, so this picks the stored rows absent from the
        // response.
        var del = oldDict.Values.Where(c => !newDict.ContainsKey(c.Id)).ToList();

        db.Sync(add, upd, del);
    }

    /// <summary>
    /// Коллекция операций
    /// </summary>
    private readonly Queue<Func<Task>> _works = new ();

    /// <summary>
    /// Синхронизация фонового выполнения
    /// </summary>
    private readonly object _worksLocker = new ();

    /// <summary>
    /// Локер для изменения состояния
    /// </summary>
    private readonly object _locker = new object();


    /// <summary>
    /// Выполняет операции по одной: следующая начинается после завершения предыдущей
    /// </summary>
    protected void RunWork(Func<Task> action)
    {
        lock (_worksLocker)
        {
            _works.Enqueue(action);
            // A running loop will pick up the new item. At most one loop exists at a time.
            if (_workerStarted)
            {
                return;
            }

            // Set under the same lock the loop clears it with. An item queued while the loop ends
            // is then either dequeued by it or starts a new loop.
            _workerStarted = true;
        }

        Task.Run(async () =>
        {
            Func<Task> work = null;
            while (true)
            {
                lock (_worksLocker)
                {
                    if (!_works.TryDequeue(out work))
                    {
                        _workerStarted = false;
                        break; // Последнее действие в методе
                    }
                }

                try
                {
                    // Exceptions are swallowed so one failing item does not stop the queue.
                    await work.Invoke();
                }
                catch
                {
                }
            }
        });
    }
}
