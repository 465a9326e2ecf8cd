using Android.Runtime;
using Android.StandIn;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using RalriVel.MigrationHelpers;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalriVel.Tests;

/// <summary>
/// Starts the app as host/ does (MainApplication, then the launcher MainActivity) in an app data
/// folder of its own, and lets a test look at it and act on it on the UI thread.
/// </summary>
public sealed class AppRun : IDisposable
{
    private AppRun(string appData)
    {
        AppData = appData;
    }

    public string AppData { get; }
    public MainApplication Application { get; private set; } = null!;
    public MainActivity Activity { get; private set; } = null!;

    /// <summary>
    /// A new app process: messenger registrations and the legacy store read by an earlier run are
    /// gone.
    /// </summary>
    public static AppRun Start(string? appData = null)
    {
        appData ??= Directory.CreateTempSubdirectory("ralrivel-").FullName;
        _ = TestServer.Url;
        WeakReferenceMessenger.Default.Reset();
        typeof(LegacyApplication).GetField("current", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        Environment.SetEnvironmentVariable("RALRIVEL_APPDATA", appData);
        var run = new AppRun(appData);
        run.Application = new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
        run.Application.OnCreate();
        run.Activity = new MainActivity();
        run.Activity.PerformCreate(null);
        run.Activity.PerformResume();
        return run;
    }

    public T Get<T>() where T : notnull => Application.Services.GetRequiredService<T>();

    public static T OnUi<T>(Func<T> func) => UiThread.Invoke(func);

    public static void OnUi(Action action) => UiThread.Invoke(action);

    public string Route => OnUi(() => Shell.Current.CurrentState.Location.ToString());

    public Page? Page => OnUi(() => Shell.Current.CurrentPage);

    /// <summary>
    /// The view model of the page shown now, once it is of type T.
    /// </summary>
    public T PageModel<T>() where T : class
    {
        T? model = null;
        WaitFor(() => (model = Page?.BindingContext as T) is not null, $"a page bound to {typeof(T).Name}");
        return model!;
    }

    /// <summary>
    /// Waits until the condition, checked on the UI thread, holds.
    /// </summary>
    public static void WaitFor(Func<bool> condition, string what, int seconds = 15)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!OnUi(condition))
        {
            if (DateTime.UtcNow > until)
                throw new TimeoutException($"Waited {seconds} s for {what}");
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Goes to a route as a person does (taps its tab) and waits until it is shown.
    /// </summary>
    public void GoTo(string route)
    {
        OnUi(() => Shell.Current.GoToAsync(route));
        WaitForRoute(route);
    }

    public void WaitForRoute(string route, int seconds = 15)
        => WaitFor(() => Shell.Current?.CurrentState?.Location?.ToString() == route, $"route {route} (now {Route})", seconds);

    public void Dispose() => Activity.PerformPause();
}
