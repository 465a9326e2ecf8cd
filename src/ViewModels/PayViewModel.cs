/*
 * Collects a payment amount for a contract, checks it against a 100 to 30 000 range and asks the
 * web service to create a payment whose links are passed to the PayLink page. The contract's
 * BalanceInfo arrives through query parameters in InitializeAsync, which resets the suggested sum
 * and raises change notifications for every dependent property; PayAsync relies on it being set.
 * Each request gets a CancellationTokenSource with a 45 second timeout, stored so that
 * DisappearAsync can cancel a pending call. IsBusy and CanPay keep a second request from starting
 * while one is running.
 */
using CommunityToolkit.Mvvm.Input;
using RalriVel.Models;
using RalriVel.Services;
using RalriVel.ViewModels.Base;
using RalriVel.Validations;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;

namespace RalriVel.ViewModels
{
    public partial class PayViewModel : ViewModelBase
    {
        /// <summary>
        /// These bounds in rubles are shared by the validation rule and by the clamp in
        /// RecommendedSum.
        /// </summary>
        private readonly static decimal minPay = 100;
        private readonly static decimal maxPay = 30000;
        private readonly IWebService _webService;
        private CancellationTokenSource? _tokenSource = null;

        private BalanceInfo? _balanceInfo = null;
        private ValidatableObject<string> _paySum;

        private readonly static string appType = DeviceInfo.Platform.ToString().ToLower();
        /// <summary>
        /// Because it is static, all instances share this lock; it guards the compare-and-clear of
        /// _tokenSource in DisposeToken.
        /// </summary>
        private static readonly object locker = new object();

        public PayViewModel(
            IWebService webService,
            INavigationService navigationService,
            ISettingsService settingsService) : base(navigationService, settingsService, false)
        {
            _webService = webService;

            _paySum = new ValidatableObject<string>();
            _paySum.Validations.Add(new IsTrueDecimalRule<string>
            {
                ValidationMessage = "от 100 до 30 000 р.",
                MinValue = minPay,
                MaxValue = maxPay,
            });

            // Before any BalanceInfo arrives, the suggested sum is the minimum, so the field
            // starts as "100" and its validity is computed at once.
            _paySum.Value = RecommendedSum;
            _paySum.Validate();
        }

        public override Task InitializeAsync()
        {
            if (QueryParams.TryGetValue("BalanceInfo", out var param))
            {
                if (param is BalanceInfo balanceInfo)
                {
                    _balanceInfo = balanceInfo;
                    _paySum.Value = RecommendedSum;
                    _paySum.Validate();

                    OnPropertyChanged(nameof(PayInfo));
                    OnPropertyChanged(nameof(Cost));
                    OnPropertyChanged(nameof(ContractNumber));
                    OnPropertyChanged(nameof(RecommendedSum));
                    OnPropertyChanged(nameof(CanPay));
                    OnPropertyChanged(nameof(IsModelInitialized));
                }
            }

            return base.InitializeAsync();
        }

        public override Task DisappearAsync()
        {
            try
            {
                _tokenSource?.Cancel();
            }
            catch { }

            return base.DisappearAsync();
        }

        public bool IsModelInitialized
        {
            get => _balanceInfo != null;
        }

        public string? ContractNumber
        {
            get => _balanceInfo?.ContractNumber;
        }

        public decimal? Cost
        {
            get => _balanceInfo?.Cost;
        }

        public string RecommendedSum
        {
            get
            {
                // Clamps the contract's recommended amount into the range and rounds it to
                // kopecks, formatting with the current culture: 99.5 gives "100", 45000 gives
                // "30000", and 150.456 gives 150.46 with two decimals.
                decimal res = minPay;
                if (_balanceInfo != null)
                {
                    res = _balanceInfo.RecommendedAmount;
                    if (res < minPay)
                    {
                        res = minPay;
                    }
                    else if (res > maxPay)
                    {
                        res = maxPay;
                    }
                }

                res = decimal.Round(res, 2, MidpointRounding.AwayFromZero);
                // Whole amounts are shown without decimals, so 250.00 gives "250".
                if (decimal.Round(res, MidpointRounding.AwayFromZero) == res)
                {
                    return res.ToString("0");
                }

                return res.ToString("0.00");
            }
        }

        public ValidatableObject<string> PaySum
        {
            get => _paySum;
        }

        [RelayCommand]
        private void ValidatePaySum()
        {
            // The view calls this to re-run validation; CanPay is raised by hand because it does
            // not update by itself.
            _paySum.Validate();
            OnPropertyChanged(nameof(CanPay));
        }

        public bool CanPay
        {
            get => !IsBusy && _paySum.IsValid;
        }

        public bool SaveBindings { get; set; }

        public string? PayInfo
        {
            get
            {
                // The warning appears only after the 8th day, when the paid period ends before the
                // month's last day and service began no later than the 1st. For example, on the
                // 15th of a 30-day month with expiry on the 20th, the warning is shown. Without
                // BalanceInfo, the null StartProvide comparison is false, so the property returns
                // null.
                var now = DateTime.Today;
                var monthStart = new DateTime(now.Year, now.Month, 1);
                var monthEnd = monthStart.AddMonths(1).AddDays(-1);
                if ((_balanceInfo?.PaymentExpires ?? monthStart) < monthEnd && now.Day > 8 &&
                    _balanceInfo?.StartProvide <= monthStart)
                {
                    return "Оплата за текущий месяц будет списана в полном объеме по действующему тарифу не зависимо от даты оплаты!";
                }

                return null;
            }
        }

        [RelayCommand]
        private async Task PayAsync()
        {
            if (IsBusy)
            {
                return;
            }

            // Even after validation passes, the text must still parse as a decimal in the current
            // culture.
            if (!(_paySum.IsValid && decimal.TryParse(_paySum.Value, out decimal rub)))
            {
                return;
            }
            // Converts rubles to kopecks and truncates any further fraction, so 150.46 gives
            // 15046.
            var cents = (int)(rub * 100);

            IsBusy = true;
            OnPropertyChanged(nameof(CanPay));

            WebResult result;
            string msg;
            PaymentURL? urls;
            // The new source is stored in _tokenSource so that DisappearAsync can cancel it, and
            // the request times out after 45 seconds.
            using (var newCTS = _tokenSource = new CancellationTokenSource(45 * 1000))
            {
                (result, msg, urls) = await _webService.CreatePaymentAsync(_balanceInfo!.ContractId, cents, SaveBindings, "web", newCTS.Token);
                // Clears _tokenSource only if it still refers to this request's source, so a newer
                // request's source stays in place.
                DisposeToken(newCTS);
            }

            // Results are applied on the main thread, where IsBusy is reset for every result
            // value, including values that are not listed.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                switch (result)
                {
                    case WebResult.NeedRegistration:
                        AlertMessage = "Необходима перерегистрация!";
                        break;
                    case WebResult.NeedUpdate:
                    case WebResult.Error:
                        AlertMessage = msg;
                        break;
                    case WebResult.OK:
                        if (urls != null)
                        {
                            // The PayLink page's view model reads these links from its PaymentURL
                            // query parameter.
                            NavigateTo("PayLink", "PaymentURL", urls);
                        }
                        break;
                    default:
                        break;
                }

                IsBusy = false;
                OnPropertyChanged(nameof(CanPay));
            });
        }

        private void DisposeToken(CancellationTokenSource source)
        {
            lock (locker)
            {
                if (_tokenSource == source)
                {
                    _tokenSource = null;
                }
            }
        }
    }
}
