/*
 * Exposes the phone number held by the settings service and, on each initialization, raises a
 * change notification so that the view reads the number again.
 */
using RalriVel.Services;
using RalriVel.ViewModels.Base;

namespace RalriVel.ViewModels
{
    public class ProfileViewModel : ViewModelBase
    {
        public ProfileViewModel(
            INavigationService navigationService,
            ISettingsService settingsService) : base(navigationService, settingsService, false)
        {
        }

        public string Phone
        {
            get => SettingsService.PhoneNumber;
        }

        public override Task InitializeAsync()
        {
            OnPropertyChanged(nameof(Phone));

            return Task.CompletedTask;
        }
    }
}
