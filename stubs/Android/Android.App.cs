// Stand-in for Android's Android.App members that the app's Android files use: the manifest
// attributes, activities and services, notifications and pending intents. Notifications are kept
// in memory and printed; Tap plays the user tapping one.
using Android.Content;
using Android.OS;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string? Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
        public string[]? Categories { get; set; }
        public string? DataScheme { get; set; }
        public string[]? DataHosts { get; set; }
    }

    public class Application : Context
    {
        public virtual void OnCreate()
        {
        }
    }

    public class Service : Context
    {
    }

    /// <summary>
    /// An activity; the running ones are kept so that pending intents can reach them.
    /// </summary>
    public class Activity : Context
    {
        private static readonly List<Activity> s_running = new();

        public Intent? Intent { get; set; }

        // The system's entry points into the lifecycle (Android calls them on the activity).
        public void PerformCreate(Bundle? savedInstanceState) => OnCreate(savedInstanceState);
        public void PerformResume() => OnResume();
        public void PerformPause() => OnPause();
        public void PerformNewIntent(Intent intent) => RunOnUiThread(() => OnNewIntent(intent));

        protected virtual void OnCreate(Bundle? savedInstanceState)
        {
            lock (s_running)
                s_running.Add(this);
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnNewIntent(Intent? intent)
        {
            Intent = intent;
        }

        /// <summary>
        /// Delivers an intent to the running activity of the intent's component, as Android does for
        /// a SingleTop activity.
        /// </summary>
        internal static bool Deliver(Intent intent)
        {
            Activity? target;
            lock (s_running)
                target = s_running.LastOrDefault(a => intent.Component is null || intent.Component.IsInstanceOfType(a));
            target?.PerformNewIntent(intent);
            return target is not null;
        }

        public virtual void RunOnUiThread(Action action) => action();
    }

    public enum NotificationImportance
    {
        None = 0,
        Min = 1,
        Low = 2,
        Default = 3,
        High = 4
    }

    public class NotificationChannel
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public string? Description { get; set; }
    }

    /// <summary>
    /// A posted notification.
    /// </summary>
    public class Notification
    {
        public string? ChannelId { get; init; }
        public string? Title { get; init; }
        public string? Text { get; init; }
        public int SmallIcon { get; init; }
        public int Priority { get; init; }
        public int Visibility { get; init; }
        public PendingIntent? ContentIntent { get; init; }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        OneShot = 0x40000000,
        Immutable = 0x4000000
    }

    /// <summary>
    /// As the system keeps them: one live pending intent per request code and target, whatever the
    /// extras; asking again hands back the live one, with its first intent. A one-shot one ends
    /// when sent.
    /// </summary>
    public class PendingIntent
    {
        private static readonly Dictionary<(int, Type?), PendingIntent> s_live = new();
        private readonly (int, Type?) _key;

        private PendingIntent(Intent intent, PendingIntentFlags flags, (int, Type?) key)
        {
            Intent = intent;
            Flags = flags;
            _key = key;
        }

        public Intent Intent { get; }
        public PendingIntentFlags Flags { get; }

        public static PendingIntent GetActivity(Context? context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            var key = (requestCode, intent.Component);
            lock (s_live)
            {
                if (!s_live.TryGetValue(key, out var pending))
                    s_live[key] = pending = new(intent, flags, key);
                return pending;
            }
        }

        public void Send()
        {
            if (Flags.HasFlag(PendingIntentFlags.OneShot))
                lock (s_live)
                    s_live.Remove(_key);
            Activity.Deliver(Intent);
        }
    }

    /// <summary>
    /// The system's notification list: posted notifications stay until cancelled or tapped.
    /// </summary>
    public class NotificationManager
    {
        public static NotificationManager Instance { get; } = new();

        private readonly Dictionary<int, Notification> _active = new();

        public IReadOnlyDictionary<int, Notification> ActiveNotifications
        {
            get { lock (_active) return new Dictionary<int, Notification>(_active); }
        }

        public void CreateNotificationChannel(NotificationChannel channel)
            => Console.WriteLine($"[android] notification channel '{channel.Id}' ({channel.Importance})");

        public void Notify(int id, Notification notification)
        {
            lock (_active)
                _active[id] = notification;
            Console.WriteLine($"[android] notification {id} on '{notification.ChannelId}': {notification.Title} - {notification.Text}");
        }

        public void Cancel(int id)
        {
            lock (_active)
                _active.Remove(id);
            Console.WriteLine($"[android] notification {id} cancelled");
        }

        /// <summary>
        /// Plays the user tapping a posted notification: its content intent is sent.
        /// </summary>
        public bool Tap(int id)
        {
            Notification? notification;
            lock (_active)
                _active.TryGetValue(id, out notification);
            if (notification?.ContentIntent is null)
                return false;
            Console.WriteLine($"[android] notification {id} tapped");
            notification.ContentIntent.Send();
            return true;
        }
    }
}
