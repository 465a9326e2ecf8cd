/*
 * Picks the start page from the saved phone number, refresh token and last stored tab, and runs
 * Shell navigation on the main thread. NavigateTo turns its extra arguments into a query
 * dictionary, and Pop reuses it with the ".." route. StoreCurrentTab records which tab the current
 * location belongs to, and Initialize later restores it unless the state is flagged IsNewCourse.
 */
namespace RalriVel.Services;

public class NavigationService : INavigationService
{
    private readonly ISettingsService _settingsService;
    private readonly AppState _state;
    private readonly string[] tabRoutes = ["//Main", "//Claims", "//Finance", "//Profile", "//Info"];

    public NavigationService(ISettingsService settingsService)
    {
        _settingsService = settingsService;
        _state = settingsService.State;
    }

    public void Initialize()
    {
        string route = "//Login";
        // Without both credentials the login page is shown. Otherwise an empty or unknown stored
        // form, or IsNewCourse, falls back to "//Main".
        if (string.IsNullOrEmpty(_settingsService.PhoneNumber) ||
            string.IsNullOrEmpty(_settingsService.RefreshToken))
        {
            route = "//Login";
        }
        else if (string.IsNullOrEmpty(_state.CurrentForm) ||
            !tabRoutes.Contains(_state.CurrentForm) ||
            _settingsService.State.IsNewCourse)
        {
            route = tabRoutes[0];
        }
        else
        {
            route = _state.CurrentForm;
        }
        NavigateTo(route);
    }

    public void NavigateTo(string route, params object[] parameters)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            var stateRoute = new ShellNavigationState(route);
            if (parameters.Length == 0)
            {
                await Shell.Current.GoToAsync(stateRoute);
            }
            else
            {
                var dict = new Dictionary<string, object>();
                // Arguments are read as key/value pairs, so ("id", 5, "mode") gives id=5 and
                // mode=null. A non-string in a key slot is skipped along with the item after it.
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i] is string key)
                    {
                        i++;
                        dict[key] = i < parameters.Length ? parameters[i] : null;
                    }
                    else
                    {
                        i++;
                    }
                }
                await Shell.Current.GoToAsync(stateRoute, dict);
            }
        });
    }

    public void Pop(params object[] parameters)
    {
        NavigateTo("..", parameters);
    }

    public string Route => Shell.Current.CurrentState.Location.ToString();

    public void StoreCurrentTab()
    {
        try
        {
            var route = Route;
            if (string.IsNullOrEmpty(route))
            {
                _state.CurrentForm = string.Empty;
            }
            else
            {
                // Prefix match, so "//Claims/Detail" is stored as "//Claims"; any other location
                // stores an empty string.
                _state.CurrentForm = tabRoutes.FirstOrDefault(r => route.StartsWith(r)) ?? string.Empty;
            }
        }
        catch { }
    }
}
