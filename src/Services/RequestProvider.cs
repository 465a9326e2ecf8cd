/*
 * Wraps one lazily created HttpClient to send GET and POST requests and read the reply as JSON, a
 * string or a single response header. Each public method builds its request with one of two
 * CreateRequest overloads: one adds a Bearer token, the other Basic client credentials. It then
 * sends the request and passes the response to HandleResponse before reading the body. Typed JSON
 * reads use options that include MSDateTimeJsonConverter. Methods that take no caller token make
 * their own timeout: 15 seconds, or the given number of seconds.
 */
using System;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Maui.Networking;

namespace RalriVel.Services
{
    public class RequestProvider : IRequestProvider
    {
        /// <summary>
        /// The client and its handler are built on the first access to Value and shared by every
        /// later request, so the handler and the default Accept: application/json header apply to
        /// all calls.
        /// </summary>
        private readonly Lazy<HttpClient> _httpClient = new (() =>
        {
            var handler = new HttpClientHandler();

            // Доверяем сертификату сервера
            handler.ServerCertificateCustomValidationCallback += (sender, certificate, chain, errors) =>
            {
                return certificate.Subject.Contains("mobile-api.example");
            };

            var client = new HttpClient(handler)
            {
                DefaultRequestHeaders = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } },
            };

            return client;
        });

        /// <summary>
        /// These options are used for the typed JSON reads, so dates in those results go through
        /// the same converter.
        /// </summary>
        private readonly JsonSerializerOptions jsonOptions = new ()
        {
            Converters = { new Infrastructure.MSDateTimeJsonConverter() }, // Обязательно
        };

        ////////// HTTP GET
        public async Task<TResult?> GetAsync<TResult>(CancellationToken cancelToken, string uri, string token = "")
        {
            // Null data is harmless for GET, since CreateRequest returns before it looks at the
            // body.
            using var requestMessage = CreateRequest(HttpMethod.Get, uri, null!, token);

            using (var response = await _httpClient.Value.SendAsync(requestMessage, cancelToken).ConfigureAwait(false))
            {
                // HandleResponse runs before any read, so an error status throws instead of the
                // error body being parsed as TResult.
                await HandleResponse(response).ConfigureAwait(false);
                return await response.Content.ReadFromJsonAsync<TResult>(jsonOptions, cancelToken);
            }
        }

        public async Task<string> GetStringAsync(CancellationToken cancelToken, string uri, string token = "")
        {
            using var requestMessage = CreateRequest(HttpMethod.Get, uri, null!, token);

            using (var response = await _httpClient.Value.SendAsync(requestMessage, cancelToken).ConfigureAwait(false))
            {
                await HandleResponse(response).ConfigureAwait(false);
                return await response.Content.ReadAsStringAsync(cancelToken);
            }
        }

        ////////// HTTP POST
        public async Task PostAsync(CancellationToken cancelToken, string uri, string token, string? data = null)
        {
            // If data is null or whitespace, CreateRequest sends an empty text/plain body instead
            // of a form body.
            using var requestMessage = CreateRequest(HttpMethod.Post, uri, data!, token);

            using (var response = await _httpClient.Value.SendAsync(requestMessage, cancelToken).ConfigureAwait(false))
            {
                await HandleResponse(response).ConfigureAwait(false);
            }
        }

        public async Task<TResult?> PostAsync<TResult>(CancellationToken cancelToken, string uri, string token, string data)
            where TResult : class
        {
            using var requestMessage = CreateRequest(HttpMethod.Post, uri, data, token);

            using (var response = await _httpClient.Value.SendAsync(requestMessage, cancelToken).ConfigureAwait(false))
            {
                await HandleResponse(response).ConfigureAwait(false);

                // When TResult is string, the raw body text is returned as is. Parsing it as JSON
                // would demand a quoted JSON string literal.
                if (typeof(TResult) == typeof(string))
                {
                    return await response.Content.ReadAsStringAsync(cancelToken) as TResult;
                }

                return await response.Content.ReadFromJsonAsync<TResult>(jsonOptions);
            }
        }

        // Используется для FluentAPI
        public async Task<TResult?> PostAsync<TResult>(string uri, string data, string clientId, string clientSecret)
        {
            using var requestMessage = CreateRequest(HttpMethod.Post, uri, data, clientId, clientSecret);

            // Without a caller token, the send gets a fixed 15-second limit.
            using var cts = new CancellationTokenSource(15000);

            using (var response = await _httpClient.Value.SendAsync(requestMessage, cts.Token).ConfigureAwait(false))
            {
                await HandleResponse(response).ConfigureAwait(false);

                return await response.Content.ReadFromJsonAsync<TResult>(jsonOptions);
            }
        }

        // Используется для FluentAPI
        public async Task<string?> PostHeaderAsync(string uri, string data, string clientId, string clientSecret, string header, int timeout = 15)
        {
            using var requestMessage = CreateRequest(HttpMethod.Post, uri, data, clientId, clientSecret);

            // The timeout is in seconds, so the default 15 becomes 15000 ms here.
            using var cts = new CancellationTokenSource(timeout * 1000);

            using (var response = await _httpClient.Value.SendAsync(requestMessage, cts.Token).ConfigureAwait(false))
            {
                await HandleResponse(response).ConfigureAwait(true);

                // Only the first value of a repeated header is returned, and null is returned when
                // the header is absent.
                return response.Headers.TryGetValues(header, out var values)
                    ? values.FirstOrDefault()
                    : null;
            }
        }

        private HttpRequestMessage CreateRequest(HttpMethod method, string uri, string data, string token = "")
        {
            var request = new HttpRequestMessage(method, uri);

            // An empty or null token means the request goes out with no Authorization header.
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            // GET requests carry no body, so the request is returned before any content is set.
            if (method == HttpMethod.Get)
            {
                return request;
            }

            string mediaType;
            string text;
            // For example, data "a=1&b=2" is sent as application/x-www-form-urlencoded, while ""
            // or "  " becomes an empty text/plain body.
            if (string.IsNullOrWhiteSpace(data))
            {
                text = string.Empty;
                mediaType = "text/plain";
            }
            else
            {
                text = data;
                mediaType = "application/x-www-form-urlencoded";
            }

            var content = new StringContent(text);
            content.Headers.ContentType = new MediaTypeHeaderValue(mediaType); // Критически важно сообщать API, что это urlencoded
            request.Content = content;

            return request;
        }

        // Используется для FluentAPI
        private HttpRequestMessage CreateRequest(HttpMethod method, string uri, string data, string clientId, string clientSecret)
        {
            var request = new HttpRequestMessage(method, uri);

            // AddJsonBody (RawJsonBody) => application/json
            // AddParameter(RequestParameter) => !post => QueryString; post/put => Content UrlEncoded
            // AddStringBody(RawStringBody, DataFormat) => text/plain

            if (!string.IsNullOrEmpty(clientId) && !string.IsNullOrEmpty(clientSecret))
            {
                // Per the Basic scheme, "clientId:clientSecret" is turned into ASCII bytes and
                // then Base64. The header is set only when both values are non-empty.
                var bytes = Encoding.ASCII.GetBytes($"{clientId}:{clientSecret}");
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(bytes));
            }

            // Unlike the token overload, this one always attaches a form-urlencoded body, whatever
            // the method and even when data is empty.
            var content = new StringContent(data);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded"); // Критически важно сообщать API, что это urlencoded
            request.Content = content;

            return request;
        }

        /// <summary>
        /// On a non-success status it reads the response text and throws HttpRequestExceptionEx
        /// with the status code and that text. On success it returns without touching the body.
        /// </summary>
        private async Task HandleResponse(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                throw new HttpRequestExceptionEx(response.StatusCode, content);
            }
        }
    }
}
