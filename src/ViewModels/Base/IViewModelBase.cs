/*
 * Declares the shared view model surface: injected navigation and settings services, busy and
 * initialization flags, an async initialize command, and dialog and navigation helpers.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using RalriVel.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace RalriVel.ViewModels.Base;

/// <summary>
/// IQueryAttributable lets MAUI Shell hand navigation query parameters to the view model.
/// </summary>
public interface IViewModelBase : IQueryAttributable
{
    INavigationService NavigationService { get; }
    ISettingsService SettingsService { get; }
    IAsyncRelayCommand InitializeAsyncCommand { get; }

    bool IsBusy { get; set; }
    bool IsInitialized { get; }
    bool IsTesting { get; }

    Task DisappearAsync();
    Task InitializeAsync();
    void ScrolledTo(string token, int firstPos, int lastPos);
    /// <summary>
    /// All arguments except title and message have defaults, and a maxLength of -1 is the default.
    /// </summary>
    Task<string> DisplayPromptAsync(string title, string message, string accept = "OK", string cancel = "Cancel", string placeholder = null, int maxLength = -1, Keyboard keyboard = null, string initialValue = "");
    void DisplayAlert(string title, string message, string cancel = "OK");
    void NavigateTo(string route, params object[] parameters);
    void GoToLogin(string parameter = null);
    void GoBack(params object[] parameters);
}
