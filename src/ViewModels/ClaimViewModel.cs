/*
 * Shows one claim that arrives through the navigation query and derives its pin text and its
 * enable flags from that claim on every read. Its two commands go back to the previous page and
 * hand the claim over under a key. "CancelClaim" passes the row item, and "Claim" passes the
 * underlying model. ClaimsViewModel.InitializeAsync reads those keys to cancel the claim or create
 * a new one.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalriVel.Messages;
using RalriVel.Models;
using RalriVel.Services;
using RalriVel.ViewModels.Base;
using System.Runtime.CompilerServices;

namespace RalriVel.ViewModels {
    public partial class ClaimViewModel : ViewModelBase {
        private readonly IClaimService _claimService;
        private ClaimItem _claim;

        public ClaimViewModel(IClaimService claimService, INavigationService navigationService, ISettingsService settingsService) : base(navigationService, settingsService, false) {
            _claimService = claimService;
        }

        public ClaimItem Claim {
            get => _claim;
        }


        /// <summary>
        /// With no claim set, each null-conditional part formats as empty, so the text still
        /// builds.
        /// </summary>
        public string SendPinText { get => $"Пин-код {_claim?.Pin}, до {_claim?.Validity:g}, {_claim?.AddressName}"; }
        /// <summary>
        /// A pin can be sent only while the claim is waiting or active and its subtype carries a
        /// pin. With a null claim every comparison is false.
        /// </summary>
        public bool SendPinEnabled { get => IsActive && (_claim?.Subtype == ClaimSubtype.Pin || _claim?.Subtype == ClaimSubtype.PinAndComment); }
        /// <summary>
        /// True for a pin claim that is still running, and for any claim that has finished, which
        /// is when Repeat applies.
        /// </summary>
        public bool CommandEnabled { get => SendPinEnabled || !IsActive; }
        public bool IsActive { get => _claim?.State == ClaimState.Waiting || _claim?.State == ClaimState.Active; }

        private bool addSubscribed = false;

        /// <summary>
        /// The query is cleared after reading so a later return to this page does not apply the
        /// same Claim again. The values read from the claim are announced with it, as the page's
        /// bindings were made before it arrived.
        /// </summary>
        public override void ApplyQueryAttributes(System.Collections.Generic.IDictionary<string, object> query) {
            if (query.TryGetValue("Claim", out var a)) {
                if (a is ClaimItem item) {
                    _claim = item;
                    OnPropertyChanged(nameof(Claim));
                    OnPropertyChanged(nameof(SendPinText));
                    OnPropertyChanged(nameof(SendPinEnabled));
                    OnPropertyChanged(nameof(CommandEnabled));
                    OnPropertyChanged(nameof(IsActive));
                }
            }
            query.Clear();
        }

        [RelayCommand]
        private void Cancel() {
            // The list page marks the item busy and asks the service to cancel it; the item is
            // passed as is, not the model.
            if (_claim is not null && !_claim.Cancelled) {
                GoBack("CancelClaim", _claim);
            }
        }

        [RelayCommand]
        private void Repeat() {
            // Only a finished claim can be repeated. The model goes back so that the list page
            // creates a new claim with the same address, subtype and value.
            if (_claim is not null && _claim.State != ClaimState.Active && _claim.State != ClaimState.Waiting) {
                GoBack("Claim", _claim.Claim);
            }
        }
    }
}
