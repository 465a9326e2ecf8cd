// Stand-in for Android's Android.Content members that the app's Android files use.
using Android.App;
using Android.OS;

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags
    {
        SingleTop = 0x20000000,
        NewTask = 0x10000000,
        ClearTop = 0x04000000
    }

    /// <summary>
    /// Base of activities and services: hands out the system services the app asks for.
    /// </summary>
    public abstract class Context
    {
        public const string NotificationService = "notification";

        public object? GetSystemService(string name)
            => name == NotificationService ? NotificationManager.Instance : null;
    }

    /// <summary>
    /// An intent: an action, a target component and string extras.
    /// </summary>
    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";

        public Intent(Context packageContext, Type type)
        {
            Component = type;
        }

        public Intent(string action, Android.Net.Uri? uri = null)
        {
            Action = action;
            Data = uri;
        }

        public string? Action { get; set; }

        public Android.Net.Uri? Data { get; set; }

        public Type? Component { get; }

        public ActivityFlags Flags { get; private set; }

        public Bundle? Extras { get; private set; }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent PutExtra(string name, string? value)
        {
            Extras ??= new Bundle();
            Extras.PutString(name, value);
            return this;
        }
    }
}

namespace Android.Net
{
    public class Uri
    {
        private readonly string _text;

        private Uri(string text) => _text = text;

        public static Uri Parse(string text) => new(text);

        public override string ToString() => _text;
    }
}
