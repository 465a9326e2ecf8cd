/*
 * Drives a phone-number-then-code login screen. It sends the phone number to
 * IWebService.SendCodeAsync and switches the code rule to 6 or 4 digits depending on how the code
 * is delivered. It then exchanges phone and code for a token via GetTokenAsync. Send and attempt
 * counters, together with _lastPhoneQueryTime, enforce pauses of 90 or 300 seconds between
 * requests. WaitQueryAsync counts these pauses down in the background and then restores the
 * attempts. The whole state is saved as one tab-separated string in
 * SettingsService.State.LoginState and restored in the constructor, so a restarted screen keeps
 * its counters and cooldowns.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using RalriVel.Extensions;
using RalriVel.Messages;
using RalriVel.Services;
using RalriVel.Validations;
using RalriVel.ViewModels.Base;

namespace RalriVel.ViewModels
{
    public partial class LoginViewModel : ViewModelBase
    {
        private readonly IWebService _webService;

        [ObservableProperty]
        ValidatableObject<string> _phoneNumber;

        /// <summary>
        /// SendPhoneText and SendPhoneWait both depend on this flag, so changing it refreshes the
        /// button text and the countdown.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SendPhoneText), nameof(SendPhoneWait))]
        bool _isSendPhoneEnabled;

        [ObservableProperty]
        bool _isNeedRegistration;

        /// <summary>
        /// Starting 600 seconds in the past means the 90-second pause has already elapsed on first
        /// use.
        /// </summary>
        private DateTime _lastPhoneQueryTime = DateTime.Now.AddSeconds(-600);
        /// <summary>
        /// Remaining phone sends before a pause. After a successful send it is set to 1, so the
        /// decrement that follows reaches zero and starts a pause.
        /// </summary>
        private int _sendPhoneAttempts;
        /// <summary>
        /// Number of pauses already served. From the second pause onward, the wait lengthens to 300
        /// seconds.
        /// </summary>
        private int _sendPhoneWaits;
        private const double QUERY_PAUSE = 90.0;
        private const double QUERY_BIG_PAUSE = 300.0;
        private const double CODE_LIFETIME = 300.0;
        private const int PHONE_ATTEMPTS = 3;
        private const int SMS_ATTEMPTS = 4;

        [ObservableProperty]
        ValidatableObject<string> _smsCode;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SendSMSText))]
        bool _isCodeInput;

        [ObservableProperty]
        bool _isSendSMSCodeEnabled;

        /// <summary>
        /// Remaining code entries. When it reaches zero, code input closes and a new phone request
        /// is held off.
        /// </summary>
        private int _sendSMSAttempts;

        [ObservableProperty]
        string _transportInfo;

        /// <summary>
        /// Compared in InitializeAsync with GetHash of the stored phone number.
        /// </summary>
        private const string REVIEW_HASH = "52D09680DD741FBC6C42F291FDB49F07BEBE19A167CD81887F3CF158E1B9B799";

        /// <summary>
        /// Back navigation is hidden while registration is required or when the screen was reached
        /// through a //Login route.
        /// </summary>
        public bool CanBack => !IsNeedRegistration && !NavigationService!.Route.StartsWith("//Login");

        /// <summary>
        /// Static, so the 6-or-4 length chosen by SendPhoneAsync or RestoreState is shared by every
        /// instance.
        /// </summary>
        private static readonly IsTrueSMSCodeRule<string> _codeRule = new() { ValidationLength = 6 };

        /// <summary>
        /// Debounce deadline for SendSMSCodeAsync. It starts in the past so the first tap passes.
        /// </summary>
        private DateTimeOffset _nextTapTime = DateTime.Now.AddSeconds(-5);
        private object _locker = new();

        /// <summary>
        /// Validations must be added before RestoreState, because RestoreState calls
        /// PhoneNumber.Validate to drop an invalid saved number.
        /// </summary>
        public LoginViewModel(IWebService webService, INavigationService navigationService, ISettingsService settingsService)
            : base(navigationService, settingsService, false)
        {
            _webService = webService;
            _phoneNumber = new ValidatableObject<string>();
            _smsCode = new ValidatableObject<string>();

            AddValidations();

            RestoreState();

            // Runs in the background, so a pause restored from state keeps counting down and then
            // re-enables sending.
            Task.Run(async () => await WaitQueryAsync());
        }

        public override Task InitializeAsync()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                IsNeedRegistration = QueryParams.TryGetValue("NeedReg", out object value) && (value as string) == "ok";
                // Passing "ChangeServer" as "ok" forces registration, clears the cooldown and
                // grants the full three phone attempts.
                if (QueryParams.TryGetValue("ChangeServer", out value) && (value as string) is var sChangeServer && sChangeServer == "ok")
                {
                    IsNeedRegistration = true;
                    IsSendPhoneEnabled = true;
                    _lastPhoneQueryTime = DateTime.Now.AddSeconds(-600);
                    _sendPhoneAttempts = PHONE_ATTEMPTS;
                }

                string phone = SettingsService!.PhoneNumber;
                // A stored phone whose hash equals REVIEW_HASH skips any pending pause and gets
                // full attempts.
                if (!string.IsNullOrWhiteSpace(phone) && phone.GetHash() == REVIEW_HASH)
                {
                    IsSendPhoneEnabled = true;
                    _lastPhoneQueryTime = DateTime.Now.AddSeconds(-600);
                    _sendPhoneAttempts = PHONE_ATTEMPTS;
                }

                OnPropertyChanged(nameof(IsTesting));
            });
            return base.InitializeAsync();
        }

        public string SendPhoneText
        {
            get
            {
                // The count is shown only mid-series: with attempts 1 or 2 it reads "(2)"; with 0
                // or 3 it shows the plain text.
                if (!IsSendPhoneEnabled || _sendPhoneAttempts <= 0 || _sendPhoneAttempts >= PHONE_ATTEMPTS)
                    return "  ПОЛУЧИТЬ КОД ДОСТУПА  ";
                else
                    return $"   ПОЛУЧИТЬ КОД ({_sendPhoneAttempts:0})   ";
            }
        }

        public string SendPhoneWait
        {
            get
            {
                if (IsSendPhoneEnabled)
                    return null;

                DateTime now = DateTime.Now;

                // Example: 14.6 seconds after the last query, delta is 75.4, truncated to 75,
                // which displays as 1:15.
                double delta = QUERY_PAUSE - (now - _lastPhoneQueryTime).TotalSeconds;
                if (delta <= 0)
                    return null;

                return $"Повторный запрос кода будет доступен через {(int)delta / 60}:{(int)delta % 60:00}";
            }
        }

        public string SendSMSText
        {
            get
            {
                if (_sendSMSAttempts <= 0 || _sendSMSAttempts >= SMS_ATTEMPTS)
                    return "  ОТПРАВИТЬ КОД  ";
                else
                    return $"  ОТПРАВИТЬ КОД ({_sendSMSAttempts})  ";
            }
        }

        [RelayCommand]
        async Task RunPhoneAsync()
        {
            ValidatePhoneNumber();
            if (IsSendPhoneEnabled)
                await SendPhoneAsync();
        }

        [RelayCommand]
        async Task RunSMSCodeAsync()
        {
            ValidateSMSCode();
            if (IsSendSMSCodeEnabled)
                await SendSMSCodeAsync();
        }

        [RelayCommand]
        void ValidatePhoneNumber()
        {
            // Sending is allowed only if the number is valid, attempts remain and 90 seconds have
            // passed since _lastPhoneQueryTime. Editing the number also closes code input.
            IsSendPhoneEnabled = PhoneNumber.Validate() && _sendPhoneAttempts > 0 && DateTime.Now >= _lastPhoneQueryTime.AddSeconds(QUERY_PAUSE);
            if (IsCodeInput)
                IsCodeInput = false;
        }

        [RelayCommand]
        void ValidateSMSCode()
        {
            // Enabled only if the code passes the current length rule and tries remain.
            IsSendSMSCodeEnabled = SmsCode.Validate() && _sendSMSAttempts > 0;
        }

        [RelayCommand]
        async Task SendSMSCodeAsync()
        {
            string msg = null;
            if (IsBusy)
                return;

            DateTime dtMoment = DateTime.Now;
            // Taps within one second of the previous accepted tap are ignored. Taking the lock
            // makes the check-and-set atomic.
            lock (_locker)
            {
                if (dtMoment < _nextTapTime)
                    return;

                _nextTapTime = dtMoment.AddSeconds(1);
            }

            try
            {
                if (string.IsNullOrEmpty(SmsCode.Value))
                    return;

                IsBusy = true;
                IsSendSMSCodeEnabled = false;

                // The entered ten digits get the "7" prefix before being sent.
                var (result, resmsg) = await _webService.GetTokenAsync("7" + PhoneNumber.Value, SmsCode.Value);
                msg = resmsg;

                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    if (result == WebResult.OK)
                    {
                        _sendSMSAttempts = SMS_ATTEMPTS;
                        // Sets the query time 210 seconds ahead, so the next phone request needs
                        // 210 + 90 = 300 seconds.
                        _lastPhoneQueryTime = DateTime.Now.AddSeconds(QUERY_BIG_PAUSE - QUERY_PAUSE);
                        IsCodeInput = false;

                        SaveState();

                        if (NavigationService.Route.StartsWith("//Login") || IsNeedRegistration)
                        {
                            NavigateTo("//Main");
                        }
                        else
                        {
                            GoBack();
                        }

                        WeakReferenceMessenger.Default.Send(new FCMSync(string.Empty));
                        _nextTapTime = DateTime.Now.AddSeconds(3);
                        return;
                    }

                    // Network failures do not consume a code try, and the debounce is cleared so
                    // the user can retry at once.
                    if (msg == "Ошибка соединения" || msg == "Отсутствует интернет-подключение")
                    {
                        AlertMessage = msg;
                        _nextTapTime = DateTime.Now;
                    }
                    else
                    {
                        _sendSMSAttempts--;
                        if (msg != null)
                            SmsCode.AddError(msg);
                    }

                    if (_sendSMSAttempts > 0)
                    {
                        IsSendSMSCodeEnabled = true;

                        OnPropertyChanged(nameof(SendSMSText));

                        SaveState();
                    }
                    else
                    {
                        // When all tries are used, counters reset and the phone request is blocked
                        // for 210 + 90 = 300 seconds. WaitQueryAsync shows the countdown.
                        _sendSMSAttempts = SMS_ATTEMPTS;
                        IsCodeInput = false;

                        _lastPhoneQueryTime = DateTime.Now.AddSeconds(CODE_LIFETIME - QUERY_PAUSE);
                        IsSendPhoneEnabled = false;

                        SaveState();

                        IsBusy = false;

                        await WaitQueryAsync();
                    }
                });

            }
            finally
            {
                MainThread.BeginInvokeOnMainThread(() => IsBusy = false);
            }
        }

        [RelayCommand]
        async Task SendPhoneAsync()
        {
            string msg = null;
            if (IsBusy)
                return;

            try
            {
                // TransportInfo is cleared so a previous delivery message does not linger if this
                // request fails.
                IsSendPhoneEnabled = false;
                TransportInfo = null;

                var (result, resmsg, delivery) = await _webService.SendCodeAsync("7" + PhoneNumber.Value);
                msg = resmsg;

                if (result == WebResult.OK)
                {
                    // Example: on OK, attempts go from 1 to 0 in the decrement below, so even a
                    // successful send starts a 90-second pause, or 300 seconds once a pause has
                    // already been served.
                    _sendPhoneAttempts = 1;
                    _sendPhoneWaits = 0;
                    _sendSMSAttempts = SMS_ATTEMPTS;
                    // A null or "sms" delivery means a 6-digit SMS code. Any other value is
                    // treated as a caller number whose last 4 digits are the code.
                    if (delivery is null or "sms")
                    {
                        _codeRule.ValidationLength = 6;
                        TransportInfo = "На Ваш номер отправлено СМС с кодом";
                    }
                    else
                    {
                        _codeRule.ValidationLength = 4;
                        TransportInfo = "Сейчас Вам поступит звонок с номера " + delivery + ". Введите последние 4 цифры номера.";
                    }
                    IsCodeInput = true;
                }
            }
            finally
            {
                IsBusy = false;
            }

            // The same two network-failure messages as in SendSMSCodeAsync leave the attempt count
            // untouched.
            if (msg == "Ошибка соединения" || msg == "Отсутствует интернет-подключение")
            {
                AlertMessage = msg;
            }
            else
            {
                _sendPhoneAttempts--;
                if (msg != null)
                    PhoneNumber.AddError(msg);
            }

            if (_sendPhoneAttempts > 0)
            {
                IsSendPhoneEnabled = true;
                SaveState();
            }
            else
            {
                // The first pause sets the query time to now, which gives 90 seconds. Later pauses
                // set it 210 seconds ahead, which gives 300 seconds.
                _lastPhoneQueryTime = _sendPhoneWaits > 0 ? DateTime.Now.AddSeconds(QUERY_BIG_PAUSE - QUERY_PAUSE) : DateTime.Now;
                _sendPhoneWaits++;

                SaveState();
                OnPropertyChanged(nameof(SendPhoneText));
                OnPropertyChanged(nameof(SendPhoneWait));

                await WaitQueryAsync();
            }
        }

        private void AddValidations()
        {
            PhoneNumber.Validations.Add(new IsTruePhoneNumberRule<string> { ValidationMessage = "10 цифр, без кода страны" });
            SmsCode.Validations.Add(_codeRule);
        }

        private async Task WaitQueryAsync()
        {
            // Returns at once if the pause has already ended. Otherwise it refreshes SendPhoneWait
            // once a second until the deadline.
            DateTime dt = _lastPhoneQueryTime.AddSeconds(QUERY_PAUSE);
            while (DateTime.Now < dt)
            {
                await Task.Delay(1000);
                MainThread.BeginInvokeOnMainThread(() => OnPropertyChanged(nameof(SendPhoneWait)));
            }
            // Every completed wait restores all three phone attempts. Sending is re-enabled only
            // for a valid number.
            _sendPhoneAttempts = PHONE_ATTEMPTS;
            MainThread.BeginInvokeOnMainThread(() => IsSendPhoneEnabled = PhoneNumber.Validate());
        }

        private void SaveState()
        {
            // Eight tab-separated fields, with ticks first. RestoreState reads them by position,
            // so the order must match.
            SettingsService.State.LoginState = $"{_lastPhoneQueryTime.Ticks}\t{PhoneNumber.Value}\t{IsSendPhoneEnabled}\t{_sendPhoneAttempts}\t{TransportInfo}\t{IsCodeInput}\t{_sendSMSAttempts}\t{_sendPhoneWaits}";
        }

        private void RestoreState()
        {
            string[] items = SettingsService.State.LoginState?.Split('\t');
            // Fewer than eight fields or unparseable ticks leave every field at its default.
            if (items != null && items.Length >= 8 &&
                long.TryParse(items[0], out long ticks))
            {
                _lastPhoneQueryTime = new DateTime(ticks);

                // Fields other than the timestamp are restored only if the last query was less
                // than 300 seconds ago. An older state keeps only the time.
                if ((DateTime.Now - _lastPhoneQueryTime).TotalSeconds < QUERY_BIG_PAUSE)
                {
                    PhoneNumber.Value = items[1];

                    if (bool.TryParse(items[2], out bool x))
                        IsSendPhoneEnabled = x;

                    if (int.TryParse(items[3], out int y))
                        _sendPhoneAttempts = y;

                    TransportInfo = items[4];

                    if (bool.TryParse(items[5], out bool z))
                        IsCodeInput = z;

                    if (int.TryParse(items[6], out int s))
                        _sendSMSAttempts = s;

                    if (int.TryParse(items[7], out int n))
                        _sendPhoneWaits = n;

                    if (!PhoneNumber.Validate())
                        PhoneNumber.Value = null;
                }
                // The 4-digit length is recognised from the call message text. This check also
                // runs when the state is older than 300 seconds.
                if (IsCodeInput)
                {
                    if (TransportInfo?.EndsWith("4 цифры номера.") ?? false)
                        _codeRule.ValidationLength = 4;
                }
            }

            // With no restored number, the stored settings number is used with its first character
            // dropped, and attempts are reset to full.
            if (string.IsNullOrWhiteSpace(PhoneNumber.Value))
            {
                if (!string.IsNullOrWhiteSpace(SettingsService!.PhoneNumber))
                {
                    PhoneNumber.Value = SettingsService.PhoneNumber.Substring(1);
                    IsSendPhoneEnabled = false;
                }
                _sendPhoneAttempts = PHONE_ATTEMPTS;
            }
        }

        /// <summary>
        /// Leaving code input clears any entered code, so it is not reused for a different phone
        /// request.
        /// </summary>
        partial void OnIsCodeInputChanged(bool value)
        {
            if (!value)
                SmsCode.Value = null;
        }
    }
}
