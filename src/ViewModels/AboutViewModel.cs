/*
 * Shows the version text and hides a gesture on it. Seven quick taps open a numeric code prompt,
 * and a code the settings service accepts switches testing mode and sends the user to the login
 * page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RalriVel.ViewModels.Base;
using RalriVel.Services;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Devices;

namespace RalriVel.ViewModels;

public partial class AboutViewModel : ViewModelBase
{

    public AboutViewModel(INavigationService navigationService, ISettingsService settingsService) : base(navigationService, settingsService)
    { 
    }

    public override Task InitializeAsync()
    {
        if (IsInitialized)
        {
            // On a later visit the testing flag may have changed, so bindings on IsTesting are
            // told to read it again.
            OnPropertyChanged("IsTesting");
        }
        return base.InitializeAsync();
    }

    public string Version => $"Версия {GlobalSetting.Instance.Version}, ООО 'Пример'";

    private int _tapCount = 0;
    private DateTimeOffset _lastTapTime;
    private DateTimeOffset _startTapTime;

    
    [RelayCommand]
    private async Task VersionTapAsync()
    {
        var now = DateTimeOffset.Now;
        // A new streak starts if the last tap was over 1.5 s ago or the streak began over 5 s ago.
        // For example, taps at 0, 1.2 and 2.0 s reach 3, but a next tap at 3.6 s (a 1.6 s gap)
        // starts over at 1.
        if (_tapCount == 0 || ((now - _lastTapTime).TotalMilliseconds > 1500) || ((now - _startTapTime).TotalMilliseconds > 5000))
        {
            _tapCount = 1;
            _startTapTime = now;
        }
        else
        {
            _tapCount++;
        }
        _lastTapTime = now;
        if (_tapCount >= 7)
        {
            // The count is reset before awaiting the prompt, so taps made after it start a fresh
            // streak.
            _tapCount = 0;
            var pwd = await DisplayPromptAsync("Переподключение", "Введите код", "OK", "Cancel", null, -1, Keyboard.Numeric, "");
            if (SettingsService.ChangeTestingMode(pwd))
            {
                GoToLogin("ChangeServer=ok");
            }
        }
    }
}
