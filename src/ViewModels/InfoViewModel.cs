/*
 * A view model with no members of its own that passes its services and false to ViewModelBase.
 */
using RalriVel.Services;
using RalriVel.ViewModels.Base;
using Microsoft.Maui.Media;

namespace RalriVel.ViewModels
{
    public class InfoViewModel : ViewModelBase
    {
        public InfoViewModel(INavigationService navigationService, ISettingsService settingsService) : base(navigationService, settingsService, false)
        {
        }
    }
}
