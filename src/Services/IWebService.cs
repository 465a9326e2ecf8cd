/*
 * Declares the app's web API calls for login, addresses, barrier opening, claims, balance,
 * payments, offers and FCM sync. Every call returns a tuple whose first item is a WebResult and
 * second a message, and most add a payload such as raw JSON or a typed object. All calls except
 * the two login steps take a cancellation token.
 */
using RalriVel.Models;

namespace RalriVel.Services;

public interface IWebService
{
    Task<(WebResult result, string message, string transport)> SendCodeAsync(string phone);
    Task<(WebResult result, string message)> GetTokenAsync(string phone, string code);
    Task<(WebResult result, string message, string jsonData)> GetAddressesAsync(CancellationToken token);
    /// <summary>
    /// The third item is typed object and named empty, so callers have only the result and message
    /// to check.
    /// </summary>
    Task<(WebResult result, string message, object empty)> OpenBarrierAsync(int id, CancellationToken token);
    Task<(WebResult result, string message, string jsonData)> GetClaimsAsync(CancellationToken cancelToken);
    Task<(WebResult result, string message, Claim obj)> CreateClaimAsync(int addressId, ClaimSubtype subtype, string pin, string comment, CancellationToken cancelToken);
    Task<(WebResult result, string message, Claim obj)> CancelClaimAsync(int id, CancellationToken cancelToken);
    Task<(WebResult result, string message, BalanceInfo obj)> GetBalanceInfoAsync(int addressId, CancellationToken cancelToken);
    Task<(WebResult result, string message, PaymentURL obj)> CreatePaymentAsync(int contractId, int amount, bool saveBindings, string app, CancellationToken cancelToken);
    Task<(WebResult result, string message, PaymentState obj)> ResumePaymentAsync(string orderId, string bankInvoiceId, bool isSuccess, CancellationToken cancelToken);
    Task<(WebResult result, string message, object empty)> AcceptOfferAsync(int residentId, int offerId, CancellationToken cancelToken);
    Task<(WebResult result, string message, string jsonData)> FCMSyncAsync(string fcmToken, string oldToken, CancellationToken cancelToken);
    /// <summary>
    /// The state is nullable, so null is a distinct value that can be passed.
    /// </summary>
    Task<(WebResult result, string message, CardBindingDTO[] bindings)> SetBindingStateAsync(string cardBindingId, AutopaymentTypes? state, CancellationToken cancelToken);
}

/// <summary>
/// None is the first member and so the default value of an unset WebResult.
/// </summary>
public enum WebResult
{
    None,
    Process,
    OK,
    NeedUpdate,
    NeedRegistration,
    Error,
    Cancel
}
