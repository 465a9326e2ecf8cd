// Stand-in for the phone's user and its other apps: it records what the app asked the browser,
// launcher, clipboard and SMS composer to do, and answers alerts, prompts and action sheets with
// the answers a caller queued (cancel when none), and holds the system's dark/light setting.
// Everything is printed.
using System.Collections.Concurrent;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;

namespace Android.StandIn;

public static class Phone
{
    private static readonly ConcurrentQueue<string?> s_answers = new();

    /// <summary>URIs opened through the launcher (other apps) or the browser, in order.</summary>
    public static ConcurrentQueue<string> Opened { get; } = new();

    /// <summary>SMS messages handed to the composer.</summary>
    public static ConcurrentQueue<string> SmsComposed { get; } = new();

    /// <summary>Alerts, prompts and action sheets shown, as "title: message".</summary>
    public static ConcurrentQueue<string> Dialogs { get; } = new();

    public static string? ClipboardText { get; internal set; }

    private static AppTheme s_systemTheme = AppTheme.Light;

    /// <summary>
    /// The system's dark/light setting (light at first). Setting it is the user switching it: the
    /// running app gets the configuration change, as MAUI's Android host passes it on.
    /// </summary>
    public static AppTheme SystemTheme
    {
        get => s_systemTheme;
        set
        {
            s_systemTheme = value;
            Print($"system theme {value}");
            UiThread.Invoke(() => IPlatformApplication.Current?.Application?.ThemeChanged());
        }
    }

    /// <summary>
    /// Queues the user's answer to the next alert (the accept text to accept), prompt (the text
    /// typed, null to cancel) or action sheet (the button chosen).
    /// </summary>
    public static void QueueAnswer(string? answer) => s_answers.Enqueue(answer);

    internal static string? NextAnswer() => s_answers.TryDequeue(out var answer) ? answer : null;

    internal static void Print(string text) => Console.WriteLine($"[android] {text}");
}
