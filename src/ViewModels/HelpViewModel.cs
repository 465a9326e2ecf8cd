/*
 * Exposes the configured presentation video address and opens it, or a tapped link, with the
 * system launcher on the main thread.
 */
namespace RalriVel.ViewModels;

public partial class HelpViewModel : ViewModelBase
{
    private readonly string _url;

    public HelpViewModel(INavigationService navigationService, ISettingsService settingsService)
        : base(navigationService, settingsService, false)
    {
        _url = GlobalSetting.Instance.VideoPresentation;
    }

    #region Command

    [RelayCommand]
    private void Video()
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Launcher.Default.OpenAsync(_url);
        });
    }

    [RelayCommand]
    private void Tap(string url)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // A link is opened only if the launcher reports it can be opened; the open is posted
            // to the main thread again.
            if (await Launcher.Default.CanOpenAsync(url))
            {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    await Launcher.Default.OpenAsync(url);
                });
            }
        });
    }

    #endregion Command

    #region Properties

    public string ViewURL => _url;

    #endregion Properties
}
