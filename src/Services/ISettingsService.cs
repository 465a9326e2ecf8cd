/*
 * Exposes stored session and app data, such as tokens, phone, state and the storage backend,
 * read-only, with separate methods that change and persist it.
 */
using RalriVel.Models;

namespace RalriVel.Services;

public interface ISettingsService
{
    string PhoneNumber { get; }
    string RefreshToken { get; }
    string AccessToken { get; }
    DateTime TokenExpires { get; }
    string BaseToken { get; }
    string FCMToken { get; }
    string FCMSendedToken { get; }
    AppState State { get; }
    IDBStorage Storage { get; }

    /// <summary>
    /// Both tokens are optional, so a caller can update either one alone.
    /// </summary>
    void SaveFCMToken(string sendedToken = null, string currToken = null);
    void SaveState();
    void SaveToken(UserToken token, string phone = null);
    bool ChangeTestingMode(string code);
}
