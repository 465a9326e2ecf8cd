/*
 * Wraps the app's backend HTTP calls and turns each outcome into a WebResult with a Russian
 * user-facing message and, for most calls, a value. Login calls go through ProcessAction, which
 * checks connectivity, runs the request and maps HTTP errors. The other calls go through
 * ProcessTokenAction, which first lets TestToken refresh an expired access token, then runs the
 * request and, after a 401, forces one refresh and retries once. Static state makes concurrent
 * callers wait for a single refresh and keeps recent payment ids so a payment can be resumed by
 * invoice id alone. Some calls pass an alternative request that runs when the main one fails with
 * a 5xx status or timeout.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Collections.Generic;
using System.Net;
using Microsoft.Maui.Networking;

using RalriVel.Models;

namespace RalriVel.Services
{
    public class WebService : IWebService
    {
        private readonly IRequestProvider _requestProvider;
        private ISettingsService _settingsService;
        /// <summary>
        /// Both are static, so every WebService instance shares them; lastRefreshTokenStart is
        /// non-null while some caller runs a refresh in TestToken, and only its being null or not
        /// is tested.
        /// </summary>
        private static readonly object tokenLocker = new object();
        private static DateTime? lastRefreshTokenStart;

        public WebService(IRequestProvider requestProvider, ISettingsService settingsService)
        {
            _requestProvider = requestProvider;
            _settingsService = settingsService;
        }
        public async Task<(WebResult, string)> GetTokenAsync(string phone, string code)
        {
            // Password grant with the phone as username and the SMS code as password; the values
            // go into the form body without URL encoding.
            string data = string.Format("grant_type=password&username={0}&password={1}", phone, code);

            // No token exists yet here, so ProcessAction is used instead of ProcessTokenAction; an
            // invalid_grant reply becomes NeedRegistration.
            return await ProcessAction(
                async () => {
                    UserToken ut = await _requestProvider
                        .PostAsync<UserToken>(GlobalSetting.Instance.TokenEndpoint, data, GlobalSetting.Instance.ClientId, GlobalSetting.Instance.ClientSecret);
                    // The phone is saved with the token, unlike the refresh path in TestToken,
                    // which calls SaveToken without it.
                    _settingsService.SaveToken(ut, phone);
                });
        }
        public async Task<(WebResult, string, string)> SendCodeAsync(string phone)
        {
            string data = string.Format("grant_type=sms&phone_number={0}", phone);

            // The third tuple element is the string PostHeaderAsync returns for the named header.
            return await ProcessAction(async () => await _requestProvider
                .PostHeaderAsync(GlobalSetting.Instance.TokenEndpoint, data, GlobalSetting.Instance.ClientId, GlobalSetting.Instance.ClientSecret, "Send-Code-Transport", 100));
        }
        public async Task<(WebResult, string, string)> GetAddressesAsync(CancellationToken cancelToken)
        {
            // AccessToken is read inside the lambda at run time, so the retry after a refresh in
            // TestToken sends the new token rather than the one current when the method was
            // called.
            return await ProcessTokenAction(async () => await _requestProvider
                .GetStringAsync(cancelToken, GlobalSetting.Instance.AddressEndpoint, _settingsService.AccessToken), cancelToken);
        }
        public async Task<(WebResult, string, string)> GetClaimsAsync(CancellationToken cancelToken)
        {
            string uri = GlobalSetting.Instance.ClaimEndpoint + "/Claims";

            return await ProcessTokenAction(async () => await _requestProvider
                .GetStringAsync(cancelToken, uri, _settingsService.AccessToken), cancelToken);
        }
        public async Task<(WebResult, string, Claim)> CreateClaimAsync(int addressId, ClaimSubtype subtype, string pin, string comment, CancellationToken cancelToken)
        {
            string data;
            // A null or empty comment leaves the parameter out; otherwise it is URL-encoded, and
            // subtype is sent as its byte value.
            if (string.IsNullOrEmpty(comment))
                data = $"buildingId={addressId}&subtype={(byte)subtype}&pin={pin}";
            else
                data = $"buildingId={addressId}&subtype={(byte)subtype}&pin={pin}&comment={WebUtility.UrlEncode(comment)}";

            string uri = GlobalSetting.Instance.ClaimEndpoint + "/Create";
            return await ProcessTokenAction(async () => await _requestProvider
                    .PostAsync<Claim>(cancelToken, uri, _settingsService.AccessToken, data), cancelToken);
        }
        public async Task<(WebResult, string, Claim)> CancelClaimAsync(int id, CancellationToken cancelToken)
        {
            string uri = $"{GlobalSetting.Instance.ClaimEndpoint}/Cancel/{id}";
            (WebResult wr, string s, List<Claim> reply) = await ProcessTokenAction(async () => await _requestProvider
                    .PostAsync<List<Claim>>(cancelToken, uri, _settingsService.AccessToken, string.Empty), cancelToken);

            // The server replies with a list; the first claim is returned, or null when the list
            // is null or empty, while wr and s pass through unchanged.
            return (wr, s, reply?.Count > 0 ? reply[0] : null);
        }
        public async Task<(WebResult, string, object)> OpenBarrierAsync(int id, CancellationToken cancelToken)
        {
            string uri = $"{GlobalSetting.Instance.BarrierEndpoint}/{id}";
            string uriCross = $"{GlobalSetting.Instance.BarrierCrossEndpoint}/{id}";
            // On a 5xx or timeout from the barrier endpoint, the same id is posted to the cross
            // endpoint; if that succeeds the call reports OK with a null value. The same
            // alternative is also handed to the token refresh in TestToken.
            return await ProcessTokenAction<object>(async () =>
            {
                await _requestProvider
                    .PostAsync(cancelToken, uri, _settingsService.AccessToken, null);
                return null;
            }, cancelToken, async () =>
            {
                await _requestProvider
                    .PostAsync(cancelToken, uriCross, _settingsService.AccessToken, null);
            });
        }
        public async Task<(WebResult, string, BalanceInfo)> GetBalanceInfoAsync(int addressId, CancellationToken cancelToken)
        {
            string uri =
                $"{GlobalSetting.Instance.FinancesEndpoint}/Balance?buildingId={addressId}";

            return await ProcessTokenAction(async () => await _requestProvider
                .GetAsync<BalanceInfo>(cancelToken, uri, _settingsService.AccessToken), cancelToken);
        }
        /// <summary>
        /// Static and shared, it holds at most the five most recent order and invoice pairs: adding
        /// a sixth removes the entry at index 0, the oldest.
        /// </summary>
        private static List<(string OrderId, string BankInvoiceId)> lastOrders = new List<(string OrderId, string BankInvoiceId)>();
        private static readonly object lastOrdersLocker = new object();

        public async Task<(WebResult, string, PaymentURL)> CreatePaymentAsync(int contractId, int amount, bool saveBindings, string app,
            CancellationToken cancelToken)
        {
            string data = $"contractId={contractId}&amount={amount}&app={app}&saveBindings={saveBindings}";
            string uri = $"{GlobalSetting.Instance.FinancesEndpoint}/CreatePayment";

            (WebResult wr, string s, PaymentURL ps) = await ProcessTokenAction(async () => await _requestProvider
                .PostAsync<PaymentURL>(cancelToken, uri, _settingsService.AccessToken, data), cancelToken);

            // A pair is remembered only when both ids are non-empty; the result is returned either
            // way.
            if (!string.IsNullOrEmpty(ps?.OrderId))
            {
                if (!string.IsNullOrEmpty(ps?.BankInvoiceId))
                {
                    lock (lastOrdersLocker)
                    {
                        lastOrders.Add((ps?.OrderId, ps?.BankInvoiceId));
                        while (lastOrders.Count > 5)
                            lastOrders.RemoveAt(0);
                    }
                }
            }

            return (wr, s, ps);
        }
        public async Task<(WebResult, string, PaymentState)> ResumePaymentAsync(string orderId, string bankInvoiceId, bool isSuccess, CancellationToken cancelToken)
        {
            // The lookup runs only when the caller has an invoice id but no order id; FindIndex
            // takes the first, oldest match, and with no match orderId stays null and the query
            // ends with an empty orderId.
            if (orderId == null && bankInvoiceId != null)
            {
                lock (lastOrdersLocker)
                {
                    int index = lastOrders.FindIndex(item => item.BankInvoiceId == bankInvoiceId);
                    if (index >= 0)
                        orderId = lastOrders[index].OrderId;
                }
            }

            // isSuccess picks the path: true with order 42 gives .../PaymentCheck?orderId=42,
            // false gives .../PaymentFail?orderId=42.
            string uri =
                $"{GlobalSetting.Instance.FinancesEndpoint}/Payment{(isSuccess ? "Check" : "Fail")}?orderId={orderId}";

            return await ProcessTokenAction(async () => await _requestProvider
                .GetAsync<PaymentState>(cancelToken, uri, _settingsService.AccessToken), cancelToken);
        }
        public async Task<(WebResult, string, CardBindingDTO[])> SetBindingStateAsync(string cardBindingId, AutopaymentTypes? state, CancellationToken cancelToken)
        {
            // A null state interpolates as an empty string, giving "state=" in the body.
            string data = $"cardBindingId={cardBindingId}&state={state}";
            string uri = GlobalSetting.Instance.FinancesEndpoint + "/SetBindingState";

            return await ProcessTokenAction(async () => await _requestProvider
                .PostAsync<CardBindingDTO[]>(cancelToken, uri, _settingsService.AccessToken, data), cancelToken);
        }
        public async Task<(WebResult, string, object)> AcceptOfferAsync(int residentId, int offerId, CancellationToken cancelToken)
        {
            string uri =
                $"{GlobalSetting.Instance.FinancesEndpoint}/AcceptOffer?residentId={residentId}&offerId={offerId}";

            return await ProcessTokenAction<object>(async () =>
            {
                await _requestProvider
                    .PostAsync(cancelToken, uri, _settingsService.AccessToken, null);
                return null;

            }, cancelToken);
        }
        public async Task<(WebResult, string, string)> FCMSyncAsync(string fcmToken, string oldToken, CancellationToken cancelToken)
        {
            string fcm = WebUtility.UrlEncode(fcmToken);

            // A null or whitespace old token leaves fcmOldToken out; both tokens are URL-encoded.
            string data = string.IsNullOrWhiteSpace(oldToken)
                ? "fcmToken=" + fcm
                : "fcmToken=" + fcm + "&fcmOldToken=" + WebUtility.UrlEncode(oldToken);
            string uri = GlobalSetting.Instance.FCMEndpoint;

            return await ProcessTokenAction(async () => await _requestProvider
                .PostAsync<string>(cancelToken, uri, _settingsService.AccessToken, data), cancelToken);
        }

        /// <summary>
        /// Runs work on the thread pool only when the network is reachable; Local access counts as
        /// no internet, and then no request is made. Returns OK with a null message on success,
        /// otherwise Error unless a catch below chooses another result.
        /// </summary>
        private async Task<(WebResult, string)> ProcessAction(Func<Task> work, Func<Task> alternative = null)
        {
            WebResult result = WebResult.Error;
            string message = null;

            var current = Connectivity.NetworkAccess;

            if (current != NetworkAccess.Local && current != NetworkAccess.None)
            {
                try
                {
                    await Task.Run(work);
                    result = WebResult.OK;
                }
                catch (HttpRequestExceptionEx ex) when (ex.HttpCode == HttpStatusCode.BadRequest)
                {
                    // A 400 is sorted by the server text: invalid_clientId gives NeedUpdate,
                    // invalid_grant gives NeedRegistration, anything else stays Error.
                    if (ex.Message.Contains("invalid_clientId"))
                    {
                        result = WebResult.NeedUpdate;
                        message = GetErrorText(ex.Message, NEED_UPDATE);
                    } 
                    else if (ex.Message.Contains("invalid_grant"))
                    {
                        result = WebResult.NeedRegistration;
                        message = GetErrorText(ex.Message, "Отказ авторизации");
                    }
                    else
                        message = GetErrorText(ex.Message, "Ошибка соединения");
                }
                catch (HttpRequestExceptionEx ex) when (ex.HttpCode == HttpStatusCode.Forbidden || ex.HttpCode == HttpStatusCode.NotFound)
                {
                    // 403 and 404 map to NeedUpdate with a fixed text, not the server's
                    // description.
                    result = WebResult.NeedUpdate;
                    message = NEED_UPDATE;
                }
                catch (Exception e)
                {
                    if (alternative != null)
                    {
                        // Falls back only on 500, 501, 502, 503, 504 and 505, or on an HttpClient
                        // timeout (its inner exception is a TimeoutException). If the fallback also
                        // fails, the original error text is returned.
                        if ((e is HttpRequestExceptionEx ex2 && (
                            ex2.HttpCode == HttpStatusCode.GatewayTimeout || ex2.HttpCode == HttpStatusCode.NotImplemented ||
                            ex2.HttpCode == HttpStatusCode.ServiceUnavailable || ex2.HttpCode == HttpStatusCode.InternalServerError ||
                            ex2.HttpCode == HttpStatusCode.HttpVersionNotSupported || ex2.HttpCode == HttpStatusCode.BadGateway)) ||
                            e.InnerException is TimeoutException)
                        {
                            (WebResult wr, _) = await ProcessAction(alternative);
                            // The recursive call gets no alternative, so the fallback is tried at
                            // most once and its own message is discarded.
                            if (wr == WebResult.OK)
                                return (wr, null);
                        }
                    }

                    message = GetErrorText(e.Message, "Ошибка соединения");
                }
            }
            else
                message = "Отсутствует интернет-подключение";

            return (result, message);
        }
        /// <summary>
        /// Same flow as the non-generic version, but it returns the work's value, default(T) on any
        /// failure, or the alternative's value when the fallback succeeds.
        /// </summary>
        private async Task<(WebResult, string, T)> ProcessAction<T>(Func<Task<T>> work, Func<Task<T>> alternative = null)
        {
            WebResult result = WebResult.Error;
            string message = null;
            T retValue = default;

            var current = Connectivity.NetworkAccess;

            if (current != NetworkAccess.Local && current != NetworkAccess.None)
            {
                try
                {
                    retValue = await Task.Run(work);
                    result = WebResult.OK;
                }
                catch (HttpRequestExceptionEx ex) when (ex.HttpCode == HttpStatusCode.BadRequest)
                {
                    if (ex.Message.Contains("invalid_clientId"))
                    {
                        result = WebResult.NeedUpdate;
                        message = GetErrorText(ex.Message, NEED_UPDATE);
                    }
                    else if (ex.Message.Contains("invalid_grant"))
                    {
                        result = WebResult.NeedRegistration;
                        message = GetErrorText(ex.Message, "Отказ авторизации");
                    }
                    else
                        message = GetErrorText(ex.Message, "Ошибка соединения");
                }
                catch (HttpRequestExceptionEx ex) when (ex.HttpCode == HttpStatusCode.Forbidden || ex.HttpCode == HttpStatusCode.NotFound)
                {
                    result = WebResult.NeedUpdate;
                    message = NEED_UPDATE;
                }
                catch (Exception e)
                {
                    if (alternative != null)
                    {
                        if ((e is HttpRequestExceptionEx ex2 && (
                            ex2.HttpCode == HttpStatusCode.GatewayTimeout || ex2.HttpCode == HttpStatusCode.NotImplemented ||
                            ex2.HttpCode == HttpStatusCode.ServiceUnavailable || ex2.HttpCode == HttpStatusCode.InternalServerError ||
                            ex2.HttpCode == HttpStatusCode.HttpVersionNotSupported || ex2.HttpCode == HttpStatusCode.BadGateway)) ||
                            e.InnerException is TimeoutException)
                        {
                            (WebResult wr, _, T r) = await ProcessAction(alternative);
                            if (wr == WebResult.OK)
                                return (wr, null, r);
                        }
                    }

                    message = GetErrorText(e.Message, "Ошибка соединения");
                }
            }
            else
                message = "Отсутствует интернет-подключение";

            return (result, message, retValue);
        }

        // не пускает дальше, пока не обновит токен
        private async Task<(WebResult, string)> TestToken(CancellationToken cancellationToken, Func<Task> alternative, int attempt)
        {
            // проверяем истечение токена
            while (_settingsService.TokenExpires < DateTime.UtcNow || attempt >= 1)
            {
                // Checked on each pass, so a caller polling for another caller's refresh leaves
                // with Cancel soon after cancellation.
                if (cancellationToken.IsCancellationRequested)
                    return (WebResult.Cancel, null);

                // An unlocked read serves as a fast path; the lock below re-checks, since two
                // callers can both see null here.
                bool isProcess = lastRefreshTokenStart != null;
                if (isProcess)
                {
                    // ждем в цикле обновления; отмена прерывает ожидание без исключения, и цикл
                    // возвращает Cancel
                    await Task.WhenAny(Task.Delay(300, cancellationToken));
                    // After the wait the loop condition is tested again: with attempt 0 a refresh
                    // by another caller ends the loop, but with attempt 1 the condition stays true
                    // and this caller then starts its own refresh.
                    continue;
                }

                // точно захватываем блокировку и проверяем ее истечение
                lock (tokenLocker)
                {
                    // Another caller claimed the refresh between the unlocked read and the lock;
                    // continue returns to the waiting branch.
                    if (lastRefreshTokenStart != null)
                        continue;

                    lastRefreshTokenStart = DateTime.UtcNow;
                }

                try
                {
                    // тело запроса
                    string body = string.Format("grant_type=refresh_token&refresh_token={0}", _settingsService.RefreshToken);

                    // процесс
                    var taskMain = ProcessAction(async () =>
                    {
                        // The refresh token goes to the same token endpoint as the login, and
                        // SaveToken replaces the stored tokens and expiry.
                        UserToken ut = await _requestProvider
                            .PostAsync<UserToken>(GlobalSetting.Instance.TokenEndpoint, body, GlobalSetting.Instance.ClientId, GlobalSetting.Instance.ClientSecret);
                        _settingsService.SaveToken(ut);
                    }, alternative);

                    // ожидаем 
                    await Task.WhenAny(taskMain, Task.Delay(60000, cancellationToken));


                    // результат
                    if (cancellationToken.IsCancellationRequested)
                        return (WebResult.Cancel, null);

                    // If the 60 second delay finishes first without cancellation, Result blocks
                    // until the refresh ends. The refresh outcome is returned directly, so a
                    // successful refresh returns OK without the network check below.
                    return (taskMain.Result.Item1, taskMain.Result.Item2);
                }
                catch (Exception ex)
                {
                    // Exceptions from the refresh become Cancel when the token was cancelled,
                    // otherwise Error with the extracted description.
                    return cancellationToken.IsCancellationRequested ?
                        (WebResult.Cancel, null) :
                        (WebResult.Error, GetErrorText(ex.Message, "Ошибка соединения"));
                }
                finally
                {
                    // отпускаем блокировку
                    lastRefreshTokenStart = null;
                }
            }

            // сетевые ошибки лучше пробрасывать во вне
            var current = Connectivity.NetworkAccess;
            // Reached only when no refresh was needed, that is, the token is still valid on the
            // first attempt.
            if (current == NetworkAccess.Local || current == NetworkAccess.None)
                return (WebResult.Error, "Отсутствует интернет-подключение");

            // возврат
            return (WebResult.OK, null);
        }

        /// <summary>
        /// T is constrained to reference types so null can stand for no value. The loop runs at
        /// most twice: attempt 0 refreshes only an expired token, attempt 1 always refreshes.
        /// </summary>
        private async Task<(WebResult, string, T)> ProcessTokenAction<T>(Func<Task<T>> work, CancellationToken cancellationToken, Func<Task> alternative = null)
            where T : class
        {
            for (int attempt = 0; ; attempt++)
            {
                var (wr, text) = await TestToken(cancellationToken, alternative, attempt);

                // Cancellation wins over the TestToken result, even an OK one.
                if (cancellationToken.IsCancellationRequested)
                    return (WebResult.Cancel, null, null);

                if (wr != WebResult.OK)
                    return (wr, text, null);

                try
                {
                    var retValue = await Task.Run(work);

                    // The value is discarded if cancellation was requested while the request ran.
                    return cancellationToken.IsCancellationRequested ? 
                        (WebResult.Cancel, null, null) : 
                        (WebResult.OK, null, retValue);
                }
                catch (HttpRequestExceptionEx ex) when (ex.HttpCode == HttpStatusCode.Unauthorized)
                {
                    // First 401: the loop repeats with attempt 1, forcing a refresh and a retry. A
                    // second 401 ends with the fixed code 001 text.
                    if (attempt < 1)
                        continue;
                    else
                        return (WebResult.Error, "Отказано в доступе, код 001. Пожалуйста, сообщите о проблеме в службу поддержки", null);
                }
                catch (HttpRequestExceptionEx ex) when (ex.HttpCode == HttpStatusCode.Forbidden || ex.HttpCode == HttpStatusCode.NotFound)
                {
                    // Unlike ProcessAction, a 400 here gets no special mapping and falls to the
                    // generic catch below.
                    return (WebResult.NeedUpdate, NEED_UPDATE, null); 
                }
                catch (Exception e)
                {
                    // Exceptions caused by cancellation are reported as Cancel, not as connection
                    // errors.
                    if (cancellationToken.IsCancellationRequested)
                        return (WebResult.Cancel, null, null);

                    if (alternative != null)
                    {
                        if ((e is HttpRequestExceptionEx ex2 && (
                            ex2.HttpCode == HttpStatusCode.GatewayTimeout || ex2.HttpCode == HttpStatusCode.NotImplemented ||
                            ex2.HttpCode == HttpStatusCode.ServiceUnavailable || ex2.HttpCode == HttpStatusCode.InternalServerError ||
                            ex2.HttpCode == HttpStatusCode.HttpVersionNotSupported || ex2.HttpCode == HttpStatusCode.BadGateway)) ||
                            e.InnerException is TimeoutException)
                        {
                            (wr, _) = await ProcessAction(alternative);
                            // The alternative yields no T, so a successful fallback returns OK
                            // with a null value.
                            if (wr == WebResult.OK)
                                return (wr, null, null);
                        }
                    }

                    return (WebResult.Error, GetErrorText(e.Message, "Ошибка соединения"), null);
                }
            }
        }
        private const string NEED_UPDATE = "Необходимо обновить приложение";

        /// <summary>
        /// Extracts the text after error_description from a server reply. The offsets fit a message
        /// ending in error_description":"text"}: for {"error_description":"Bad"}, index 2 gives
        /// start 22 and length 27 - 2 - 22 = 3, returning Bad. Without the key the default text is
        /// returned.
        /// </summary>
        private string GetErrorText(string message, string defaultMessage = "Ошибка соединения")
        {
            int index = message.IndexOf("error_description");
            return index >= 0 ? message.Substring(index + 20, message.Length - index - 22) : defaultMessage;
        }
    }
}
