/*
 * Binds the appearance and video settings to the state object held by the settings service. Each
 * setter writes through SetProperty into SettingsService.State, so changes go straight to that
 * shared state. The theme is exchanged with the view as an index, where 0 is dark, 1 is light and
 * any other value follows the system.
 */
using RalriVel.Services;
using RalriVel.ViewModels.Base;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace RalriVel.ViewModels
{
    public class SettingsViewModel : ViewModelBase
    {
        public SettingsViewModel(
           INavigationService navigationService,
           ISettingsService settingsService) : base(navigationService, settingsService, false)
        {
        }

        public int CurrentTheme
        {
            get
            {
                // Unknown or missing stored names map to index 2, the choice that follows the
                // system.
                return SettingsService.State.CurrentTheme switch
                {
                    "Dark" => 0,
                    "Light" => 1,
                    _ => 2,
                };
            }
            set
            {
                // Any index other than 0 or 1 is stored as "Unspecified", so reading it back gives
                // 2.
                var current = value switch
                {
                    0 => "Dark",
                    1 => "Light",
                    _ => "Unspecified"
                };
                // Unlike the other properties, the model passed here is the service itself, and
                // the lambda reaches State through it.
                SetProperty(SettingsService.State.CurrentTheme, current,
                    SettingsService, (s, v) => s.State.CurrentTheme = v);

                // For the unspecified choice the app follows the system theme, also when it
                // changes later.
                Application.Current.Dispatcher.Dispatch(() =>
                {
                    // The theme is applied through the dispatcher because it changes the UI, and
                    // this runs even when SetProperty found no change.
                    Application.Current.UserAppTheme = value switch
                    {
                        0 => AppTheme.Dark,
                        1 => AppTheme.Light,
                         _ => AppTheme.Unspecified,
                    };
                });
            }
        }

        public int Resolution
        {
            get => SettingsService.State.Resolution;
            set => SetProperty(
                SettingsService.State.Resolution,
                value,
                SettingsService.State,
                (s, v) => s.Resolution = v);
        }

        public int VideoRate
        {
            get => SettingsService.State.VideoRate;
            // The setter also raises a change for VideoRateHuman, which is derived from the same
            // stored value.
            set => SetProperty(
                SettingsService.State.VideoRate,
                value,
                SettingsService.State,
                (s, v) => s.VideoRate = v,
                nameof(VideoRateHuman));
        }

        public bool AutoRefresh
        {
            get => SettingsService.State.AutoRefresh;
            set => SetProperty(
                SettingsService.State.AutoRefresh,
                value,
                SettingsService.State,
                (s, v) => s.AutoRefresh = v);
        }

        public int VideoRateHuman
        {
            // A stored rate of 0 is shown as 1, and other values pass through unchanged, so 5
            // stays 5.
            get => SettingsService.State.VideoRate == 0 ? 1 : SettingsService.State.VideoRate;
        }
    }
}
