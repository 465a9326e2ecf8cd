using Microsoft.Maui.Storage;
using RalriVel.Services;
using RalriVel.Views;

namespace RalriVel.Tests;

public class StartTests
{
    [Fact]
    public void FreshInstallShowsStartThenLogin()
    {
        using var run = AppRun.Start();

        run.WaitForRoute("//Login");
        Assert.IsType<LoginView>(run.Page);
    }
}
