using RalriVel.Services;
using RalriVel.ViewModels;

namespace RalriVel.Tests;

/// <summary>
/// What a person does on a shown page: finds a view, types into it, taps it.
/// </summary>
public static class Ui
{
    public static T Find<T>(this Page page, Func<T, bool>? match = null) where T : class
        => AppRun.OnUi(() => page.GetVisualTreeDescendants().OfType<T>().First(v => match?.Invoke(v) ?? true));

    public static void Type(this Entry entry, string? text) => AppRun.OnUi(() => entry.Text = text);

    public static void Click(this Button button) => AppRun.OnUi(button.SendClicked);

    public static Button ButtonFor(this Page page, System.Windows.Input.ICommand command)
        => page.Find<Button>(b => ReferenceEquals(b.Command, command));

    /// <summary>
    /// Signs in on the Login page shown now with the phone (10 digits) and the code the server
    /// stand-in "sent".
    /// </summary>
    public static void SignIn(this AppRun run, string phone, string landing = "//Main")
    {
        var vm = run.PageModel<LoginViewModel>();
        var page = run.Page!;
        page.Find<Entry>(e => e.Keyboard == Keyboard.Telephone).Type(phone);
        page.ButtonFor(vm.SendPhoneCommand).Click();
        AppRun.WaitFor(() => vm.IsCodeInput, "the code field");

        page.Find<Entry>(e => e.Keyboard == Keyboard.Numeric).Type(TestServer.Get($"/standin/sms/7{phone}"));
        page.ButtonFor(vm.SendSMSCodeCommand).Click();
        run.WaitForRoute(landing);
    }

    /// <summary>
    /// Signs in with the phone (11 digits) by the calls the Login page makes, past its pause
    /// between code requests; returns the token call's result.
    /// </summary>
    public static WebResult SignInByCalls(this AppRun run, string phone)
    {
        var web = run.Get<IWebService>();
        web.SendCodeAsync(phone).GetAwaiter().GetResult();
        return web.GetTokenAsync(phone, TestServer.Get($"/standin/sms/{phone}")).GetAwaiter().GetResult().result;
    }
}
