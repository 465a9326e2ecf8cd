/*
 * Declares route-based navigation: moving forward, popping back and remembering the current tab.
 */
namespace RalriVel.Services;

public interface INavigationService
{
    string Route { get; }
    void Initialize();
    void NavigateTo(string route, params object[] parameters);
    void Pop(params object[] parameters);
    void StoreCurrentTab();
}
