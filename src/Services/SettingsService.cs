/*
 * Keeps the user's tokens, phone number and push-notification tokens in platform preferences,
 * mirrored in private fields, and keeps an AppState object stored as JSON in the database storage.
 * The constructor first migrates legacy application properties when preferences lack a phone
 * number, then loads the fields, initializes storage with the base token, and restores or creates
 * the state with every sub-state non-null. SaveToken and SaveFCMToken update fields and
 * preferences together. State changes stay in memory until SaveState broadcasts the state and
 * writes it to storage.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using RalriVel.Extensions;
using RalriVel.Messages;
using RalriVel.MigrationHelpers;
using RalriVel.Models;
using RalriVel.ViewModels;

namespace RalriVel.Services
{
    public class SettingsService : ISettingsService
    {
        /// <summary>
        /// Preference keys; the same strings are looked up in the legacy properties during
        /// migration, so renaming one stops that value from being imported.
        /// </summary>
        const string keyPhoneNumber = "phone_number";
        const string keyAccessToken = "access_token";
        const string keyRefreshToken = "refresh_token";
        const string keyBaseToken = "base_token";
        const string keyTokenExpires = "token_expires";
        const string keyCurrForm = "current_form";
        const string keyCourseUrl = "course_url";
        const string keyFCMToken = "fcm_token";
        const string keyFCMSendedToken = "fcm_sended_token";
        private readonly IDBStorage _dBStorage;
        private string _accessToken;
        private string _refreshToken;
        private string _baseToken;
        private DateTime _tokenExpires;
        private string _phone;
        private string _fcmToken;
        private string _fcmSendedToken;
        public string AccessToken => _accessToken;
        public string RefreshToken => _refreshToken;
        public string PhoneNumber => _phone;
        public DateTime TokenExpires => _tokenExpires;
        public string BaseToken => _baseToken;
        public string FCMToken => _fcmToken;
        public string FCMSendedToken => _fcmSendedToken;
        public AppState State { get; private set; }
        public IDBStorage Storage => _dBStorage;
        public SettingsService(IDBStorage dBStorage)
        {
            _dBStorage = dBStorage;
            // Migration runs at most once: when the legacy phone number exists, ImportProp copies
            // it into preferences, so later starts fail the first check.
            if (!Preferences.Default.ContainsKey(keyPhoneNumber) &&
                LegacyApplication.Current.Properties.ContainsKey(keyPhoneNumber))
            {
                ImportLegacyProps();
            }

            _phone = Preferences.Default.Get(keyPhoneNumber, string.Empty);
            _accessToken = Preferences.Default.Get(keyAccessToken, string.Empty);
            _refreshToken = Preferences.Default.Get(keyRefreshToken, string.Empty);
            _baseToken = Preferences.Default.Get(keyBaseToken, string.Empty);
            var tokenExpires = Preferences.Default.Get(keyTokenExpires, 0L);
            // Expiry is stored as ticks; the default 0 gives DateTime.MinValue, so a missing
            // expiry reads as already passed.
            _tokenExpires = new DateTime(tokenExpires);
            _fcmToken = Preferences.Default.Get(keyFCMToken, string.Empty);
            _fcmSendedToken = Preferences.Default.Get(keyFCMSendedToken, string.Empty);
            // Storage is initialized here, before the state property is read from it below.
            _dBStorage.Initialize(_baseToken);
            // State is already set only when ImportLegacyProps ran; the stored JSON is then
            // ignored.
            if (State is null)
            {
                var stateJson = _dBStorage.GetProperty((int)AppPropertyInd.State)?.StringValue;
                if (!string.IsNullOrEmpty(stateJson))
                {
                    try
                    {
                        // Malformed JSON is swallowed, leaving State null so the fallback below
                        // creates a fresh one.
                        State = JsonSerializer.Deserialize<AppState>(stateJson);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Every sub-state is filled in so callers can dereference them; JSON saved without a
            // section gets an empty one.
            State ??= new();
            State.AddressServiceState ??= new();
            State.ClaimServiceState ??= new();
            State.NotificationServiceState ??= new();
            State.MainViewState ??= new();
            State.ClaimsViewState ??= new();
            State.FinanceViewState ??= new();
            var url = GlobalSetting.Instance.VideoPresentation;
            var prevUrl = Preferences.Default.Get(keyCourseUrl, string.Empty);
            // On first launch the stored URL defaults to empty, so any non-empty presentation URL
            // marks the course as new and is remembered for the next start.
            if (prevUrl != url)
            {
                State.IsNewCourse = true;
                Preferences.Default.Set(keyCourseUrl, url);
            }
            else
            {
                State.IsNewCourse = false;
            }

            // Testing mode saved in the state is reapplied to the global settings at startup.
            if (State.IsTesting)
            {
                GlobalSetting.Instance.SetTesting(true);
            }
        }
        public void SaveToken(UserToken token, string phone = null)
        {
            // Null tokens are stored as empty strings, matching the defaults the constructor
            // reads.
            _refreshToken = token.RefreshToken ?? string.Empty;
            Preferences.Default.Set(keyRefreshToken, _refreshToken);
            _accessToken = token.AccessToken ?? string.Empty;
            Preferences.Default.Set(keyAccessToken, _accessToken);
            _tokenExpires = token.Expires;
            Preferences.Default.Set(keyTokenExpires, _tokenExpires.Ticks);
            if (phone != null)
            {
                // A different phone means a different user: user data is cleared and the three
                // last-response dates move back to midnight two days before today (today day N
                // gives day N-2). These state changes persist only through SaveState.
                if (_phone != phone)
                {
                    _phone = phone;
                    var lastDate = DateTime.Today.AddDays(-2);
                    State.AddressServiceState.AddressLastResponsed = lastDate;
                    State.ClaimServiceState.LastResponsed = lastDate;
                    State.NotificationServiceState.LastResponsed = lastDate;
                    _dBStorage.SaveAppProperty((int)AppPropertyInd.UserData, string.Empty);
                }
                Preferences.Default.Set(keyPhoneNumber, phone);
            }

            // The base token is taken once, from the first refresh token, and kept across later
            // token saves; the constructor passes it to storage on the next start.
            if (string.IsNullOrEmpty(_baseToken))
            {
                _baseToken = _refreshToken;
                Preferences.Default.Set(keyBaseToken, _baseToken);
            }
        }
        public void SaveFCMToken(string sendedToken = null, string currToken = null)
        {
            // The current token is held only in the field; only the sent token is written to
            // preferences, and only when it changes.
            if (currToken != null)
            {
                _fcmToken = currToken;
            }
            if (sendedToken != null)
            {
                if (_fcmSendedToken != sendedToken)
                {
                    _fcmSendedToken = sendedToken;
                    Preferences.Default.Set(keyFCMSendedToken, sendedToken);
                }
            }
        }
        public void SaveState()
        {
            // Subscribers receive the state before it is serialized and stored.
            WeakReferenceMessenger.Default.Send(new SaveState(State));
            _dBStorage.SaveAppProperty((int)AppPropertyInd.State, JsonSerializer.Serialize(State));
        }
        public bool ChangeTestingMode(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return false;
            }
            // The code is accepted only when its hash equals the fixed string; a match flips
            // testing mode and returns true. The new mode is saved only through SaveState.
            var hash = code.GetHash();
            if (hash != "ACE33955EF77C86D9E660EB12C705C16BDFEFDB687BE5BA1D3322344A93690E4")
            {
                return false;
            }

            var state = !State.IsTesting;
            State.IsTesting = state;
            GlobalSetting.Instance.SetTesting(state);
            return true;
        }
        private void ImportLegacyProps()
        {
            ImportProp(keyPhoneNumber, string.Empty);
            ImportProp(keyAccessToken, string.Empty);
            ImportProp(keyRefreshToken, string.Empty);
            ImportProp(keyBaseToken, string.Empty);
            ImportProp(keyTokenExpires, 0L);
            ImportProp(keyFCMToken, string.Empty);
            ImportProp(keyFCMSendedToken, string.Empty);
            ImportProp(keyCurrForm, string.Empty);

            // The legacy settings become a fresh state, with defaults for missing keys and empty
            // sub-states, so the constructor skips reading stored JSON.
            State = new AppState
            {
                Resolution = GetProp("resolution", (int)VideoResolution.Medium),
                VideoRate = GetProp("video_rate", 15),
                AutoRefresh = GetProp("auto_refresh", true),
                CurrentForm = GetProp(keyCurrForm, string.Empty),
                LoginState = GetProp("login_state", string.Empty),
                AddressServiceState = new(),
                ClaimServiceState = new(),
                NotificationServiceState = new(),
                MainViewState = new(),
                ClaimsViewState = new(),
                FinanceViewState = new()
            };
        }
        /// <summary>
        /// Copies one legacy value into preferences. A missing key writes nothing, so the
        /// constructor's default applies. A stored value of another type makes the cast throw
        /// InvalidCastException.
        /// </summary>
        private void ImportProp<T>(string key, T defVal)
        {
            if (LegacyApplication.Current.Properties.TryGetValue(key, out object propValue))
            {
                var val = (T)propValue;
                Preferences.Default.Set(key, val ?? defVal);
            }
        }
        /// <summary>
        /// Reads a legacy value with the same cast rules as ImportProp; a missing key or null value
        /// yields defVal.
        /// </summary>
        private T GetProp<T>(string key, T defVal)
        {
            if (LegacyApplication.Current.Properties.TryGetValue(key, out object propValue))
            {
                T val = (T)propValue;
                return val ?? defVal;
            }
            return defVal;
        }
    }
}
