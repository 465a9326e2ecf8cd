/*
 * Declares HTTP helpers that send GET and POST requests with a bearer-style token string or with
 * client credentials and return raw strings or deserialized results.
 */
namespace RalriVel.Services;

public interface IRequestProvider
{
    Task<TResult> GetAsync<TResult>(CancellationToken cancelToken, string uri, string token = "");
    Task<string> GetStringAsync(CancellationToken cancelToken, string uri, string token = "");
    Task PostAsync(CancellationToken cancelToken, string uri, string token, string data = null);
    Task<TResult> PostAsync<TResult>(CancellationToken cancelToken, string uri, string token, string data) where TResult : class;
    /// <summary>
    /// These overloads take client id and secret instead of a token and accept no cancellation
    /// token.
    /// </summary>
    Task<TResult> PostAsync<TResult>(string uri, string data, string clientId, string clientSecret);
    Task<string> PostHeaderAsync(string uri, string data, string clientId, string clientSecret, string header, int timeout = 15);
}
