using RalriVel.ViewModels;
namespace RalriVel.Tests;
public class ScratchTests
{
    [Fact]
    public void Explore()
    {
        using var run = AppRun.Start();
        run.WaitForRoute("//Login");
        var vm = run.PageModel<LoginViewModel>();
        AppRun.WaitFor(() => vm.IsInitialized, "init");
        var page = run.Page!;
        int appear = 0, disappear = 0;
        AppRun.OnUi(() => { page.Appearing += (_, _) => appear++; page.Disappearing += (_, _) => disappear++; });
        AppRun.OnUi(() => Shell.Current.GoToAsync("Settings"));
        run.WaitForRoute("//Login/Settings");
        Thread.Sleep(500);
        Console.WriteLine($"after push: appear={appear} disappear={disappear} page={run.Page}");
        AppRun.OnUi(() => Shell.Current.GoToAsync(".."));
        run.WaitForRoute("//Login");
        Thread.Sleep(500);
        Console.WriteLine($"after pop: appear={appear} disappear={disappear} page={run.Page}");
    }
}
