extern alias standin;

namespace RalriVel.Tests;

/// <summary>
/// The server stand-in, started once on a loopback port; the RALRIVEL_SERVER setting points the
/// app at it before the app first reads its hosts.
/// </summary>
public static class TestServer
{
    private static readonly HttpClient s_http = new();

    private static readonly Lazy<string> s_url = new(() =>
    {
        var app = standin::StandInServer.Create(["--urls", "http://127.0.0.1:0"]);
        app.StartAsync().GetAwaiter().GetResult();
        var url = app.Urls.First();
        Environment.SetEnvironmentVariable("RALRIVEL_SERVER", url);
        return url;
    });

    public static string Url => s_url.Value;

    public static string Get(string path) => s_http.GetStringAsync(Url + path).GetAwaiter().GetResult();

    public static string Post(string path)
        => s_http.PostAsync(Url + path, null).GetAwaiter().GetResult().EnsureSuccessStatusCode().Content.ReadAsStringAsync().GetAwaiter().GetResult();
}
