using RalriVel.Models;
using RalriVel.Services;
using RalriVel.ViewModels;

namespace RalriVel.Tests;

public class SignInTests
{
    [Fact]
    public void SignInBySmsCodeOpensTheBarriers()
    {
        using var run = AppRun.Start();
        run.WaitForRoute("//Login");

        run.SignIn("9001234567");

        var settings = run.Get<ISettingsService>();
        Assert.Equal("79001234567", settings.PhoneNumber);
        Assert.False(string.IsNullOrEmpty(settings.AccessToken));
        Assert.False(string.IsNullOrEmpty(settings.RefreshToken));
        AppRun.WaitFor(() => HasFcmSync("79001234567"), "the FCM sync");
    }

    [Fact]
    public void CallTransportAsksForFourDigits()
    {
        using var run = AppRun.Start();
        run.WaitForRoute("//Login");
        var vm = run.PageModel<LoginViewModel>();
        var page = run.Page!;

        page.Find<Entry>(e => e.Keyboard == Keyboard.Telephone).Type("9007654321");
        page.ButtonFor(vm.SendPhoneCommand).Click();
        AppRun.WaitFor(() => vm.IsCodeInput, "the code field");

        // This phone gets the call transport, whose notice starts this way.
        Assert.StartsWith("Сейчас Вам поступит звонок с номера +7", vm.TransportInfo);
        var code = TestServer.Get("/standin/sms/79007654321");
        // The call transport's code has four digits.
        Assert.Equal(4, code.Length);
        page.Find<Entry>(e => e.Keyboard == Keyboard.Numeric).Type(code);
        // Send is enabled once four digits are typed, since the code length follows the transport.
        Assert.True(vm.IsSendSMSCodeEnabled);
        page.ButtonFor(vm.SendSMSCodeCommand).Click();
        run.WaitForRoute("//Main");
    }

    [Fact]
    public void WrongCodeAndBadPhoneShowTheirErrors()
    {
        using var run = AppRun.Start();
        run.WaitForRoute("//Login");
        var vm = run.PageModel<LoginViewModel>();
        var page = run.Page!;
        var phoneEntry = page.Find<Entry>(e => e.Keyboard == Keyboard.Telephone);

        phoneEntry.Type("90012");
        // Five digits keep Send disabled and show the phone rule's message.
        Assert.False(vm.IsSendPhoneEnabled);
        Assert.Equal(["10 цифр, без кода страны"], vm.PhoneNumber.Errors);

        phoneEntry.Type("9001234567");
        page.ButtonFor(vm.SendPhoneCommand).Click();
        AppRun.WaitFor(() => vm.IsCodeInput, "the code field");
        var codeEntry = page.Find<Entry>(e => e.Keyboard == Keyboard.Numeric);
        var code = TestServer.Get("/standin/sms/79001234567");
        codeEntry.Type(code == "000000" ? "111111" : "000000");
        page.ButtonFor(vm.SendSMSCodeCommand).Click();

        AppRun.WaitFor(() => vm.SmsCode.Errors.Contains("Неверный код"), "the server's error under the code");
        // After one wrong code the button text carries a count of 3.
        Assert.Equal("  ОТПРАВИТЬ КОД (3)  ", vm.SendSMSText);
        Assert.Equal("//Login", run.Route);
    }

    [Fact]
    public void TokensAreRefreshedAsTheServerAsks()
    {
        using var run = AppRun.Start();
        run.WaitForRoute("//Login");
        run.SignIn("9007654321");
        var settings = run.Get<ISettingsService>();
        var web = run.Get<IWebService>();
        (WebResult, string, string) Addresses() => web.GetAddressesAsync(CancellationToken.None).GetAwaiter().GetResult();

        // An expired token is refreshed before the call.
        var refresh = settings.RefreshToken;
        // An expiry a minute ago makes the call refresh first, and the refresh returns a new
        // refresh token.
        settings.SaveToken(new UserToken { AccessToken = settings.AccessToken, RefreshToken = refresh, Expires = DateTime.UtcNow.AddMinutes(-1) });
        Assert.Equal(WebResult.OK, Addresses().Item1);
        Assert.NotEqual(refresh, settings.RefreshToken);

        // A call that waits for another call's refresh and is cancelled meanwhile answers Cancel.
        settings.SaveToken(new UserToken { AccessToken = settings.AccessToken, RefreshToken = settings.RefreshToken, Expires = DateTime.UtcNow.AddMinutes(-1) });
        // The first call starts the refresh. The second waits for it and is cancelled after 100
        // ms, so it answers Cancel, while the first still ends OK.
        var refreshing = web.GetAddressesAsync(CancellationToken.None);
        using (var cancel = new CancellationTokenSource(100))
            Assert.Equal(WebResult.Cancel, web.GetAddressesAsync(cancel.Token).GetAwaiter().GetResult().Item1);
        Assert.Equal(WebResult.OK, refreshing.GetAwaiter().GetResult().Item1);

        // A token the server refuses is refreshed once.
        settings.SaveToken(new UserToken { AccessToken = "refused", RefreshToken = settings.RefreshToken, Expires = DateTime.UtcNow.AddHours(1) });
        Assert.Equal(WebResult.OK, Addresses().Item1);
        Assert.NotEqual("refused", settings.AccessToken);

        // Refused again after the refresh: the call gives up.
        TestServer.Post("/standin/phones/79007654321/block");
        try
        {
            // With the phone blocked the call fails even after its one refresh, and the message
            // carries code 001.
            var (result, message, _) = Addresses();
            Assert.Equal(WebResult.Error, result);
            Assert.Contains("код 001", message);
        }
        finally
        {
            // Unblocked in finally so later calls for this phone work again.
            TestServer.Post("/standin/phones/79007654321/unblock");
        }

        // A refresh token the server does not know means signing in again.
        settings.SaveToken(new UserToken { AccessToken = "old", RefreshToken = "unknown", Expires = DateTime.UtcNow.AddMinutes(-1) });
        // An unknown refresh token gives NeedRegistration rather than Error.
        Assert.Equal(WebResult.NeedRegistration, Addresses().Item1);
    }

    private static bool HasFcmSync(string phone)
    {
        // GetStringAsync throws HttpRequestException on a failure status, which here means the
        // sync has not arrived yet.
        try { TestServer.Get($"/standin/fcm/{phone}"); return true; }
        catch (HttpRequestException) { return false; }
    }
}
