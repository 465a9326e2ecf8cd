/*
 * Backs the page for creating a claim for one Address, which arrives through the query parameters.
 * The user picks a PIN claim, allowed only when the address permits it, or a car-number claim. The
 * car number is checked by validation rules, and on Create a new Claim is handed back to the
 * previous page through GoBack. IsPin drives the IsCarNumber and CanCreate notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalriVel.Models;
using RalriVel.Services;
using RalriVel.Validations;
using RalriVel.ViewModels.Base;
using Microsoft.Maui.ApplicationModel;

namespace RalriVel.ViewModels;

/// <summary>
/// Vm-модель страницы создания новой заявки
/// </summary>
public partial class ClaimNewViewModel : ViewModelBase
{
    private readonly IClaimService _claimService;
    private Address _addr;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCarNumber), nameof(CanCreate))]
    private bool _isPin;
    [ObservableProperty]
    private bool _isPinEnabled;
    [ObservableProperty]
    ValidatableObject<string> _carNumber= new ();

    /// <summary>
    /// Vm-модель страницы создания новой заявки
    /// </summary>
    public ClaimNewViewModel(IClaimService claimService, INavigationService navigationService,
        ISettingsService settingsService) : 
        base(navigationService, settingsService, false)
    {
        _claimService = claimService;
        CarNumber.Validations.Add(new IsNotNullOrEmptyRule<string> { ValidationMessage = "6-12 символов" });
        CarNumber.Validations.Add(new IsTrueCarNumberRule<string> { ValidationMessage = "Недопустимые символы или длина" });
        // Validation runs once here so IsValid already reflects the empty starting value before
        // any input.
        CarNumber.Validate();
    }

    public override Task InitializeAsync()
    {
        if (QueryParams.TryGetValue("Address", out var address))
            if (address is Address addr)
            {
                _addr = addr;

                // Both the notification and the IsPinEnabled update are posted to the main thread.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    OnPropertyChanged(nameof(AddressName));

                    // PIN entry is offered if either PIN flag is set on the address.
                    IsPinEnabled = addr.ClaimEnablePin || addr.ClaimEnablePinAndComment;
                });
            }

        return base.InitializeAsync();
    }
    
    /// <summary>Наименования адреса</summary>
    public string AddressName { get { return _addr?.Name; } }
    
    [RelayCommand]
    void Create()
    {
        if (!CanCreate)
            return;

        string carNumber = string.Empty;

        if (!IsPin)
        {
            // After upper-casing, Cyrillic letters that look like Latin ones are swapped for their
            // Latin counterparts, so "а123вс" becomes "A123BC".
            carNumber = CarNumber.Value.Trim().ToUpper()
                .Replace('А', 'A')
                .Replace('В', 'B')
                .Replace('Е', 'E')
                .Replace('К', 'K')
                .Replace('М', 'M')
                .Replace('Н', 'H')
                .Replace('О', 'O')
                .Replace('Р', 'P')
                .Replace('С', 'C')
                .Replace('Т', 'T')
                .Replace('Х', 'X')
                .Replace('У', 'Y');
        }

        // A PIN choice gives PinAndComment when the address allows it, otherwise Pin. The car
        // number is stored in the Pin field, and PIN claims send an empty string there.
        Claim claim = new()
        {
            AddressId = _addr.Id,
            Subtype = IsPin 
                ? _addr.ClaimEnablePinAndComment 
                    ? ClaimSubtype.PinAndComment
                    : ClaimSubtype.Pin
                : ClaimSubtype.CarNumber,
            Pin = IsPin ? string.Empty : carNumber,
        };
        // The new claim goes back to the previous page under the key "Claim".
        GoBack(new object[] { "Claim", claim });
    }

    /// <summary>Гос. номер машины</summary>
    public bool IsCarNumber { get { return !IsPin; } }

    /// <summary> Check valid car number </summary>
    public bool CanCreate { get { return IsPin || IsCarNumber && CarNumber.IsValid; } }

    [RelayCommand]
    void SelectPin()
    {
        // This command does nothing while PIN entry is disabled for the address.
        if (IsPinEnabled)
            IsPin = true;
    }

    [RelayCommand]
    void SelectCarNumber()
    {
        IsPin = false;
    }

    [RelayCommand]
    void ValidateCarNumber()
    {
        CarNumber.Validate();
        // Re-running validation does not notify CanCreate on its own, so it is raised here.
        OnPropertyChanged(nameof(CanCreate));
    }

    [RelayCommand]
    void RepeatNumber(string carNumber)
    {
        // Null or empty values leave the current number unchanged.
        if (string.IsNullOrEmpty(carNumber))
            return;

        CarNumber.Value = carNumber;
    }

    /// <summary> Последние получаемые заявки ВУ </summary>
    public List<string> PrevNumbers => SettingsService.State?.ClaimsViewState?.LastCars;
}
