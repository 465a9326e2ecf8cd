// Stand-in for AndroidX.Core (ActivityCompat, ContextCompat, NotificationCompat,
// NotificationManagerCompat) members that the app's Android files use.
using Android.App;
using Android.Content;
using Android.Content.PM;

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        /// <summary>
        /// Every permission the app asks about is granted on this device.
        /// </summary>
        public static Permission CheckSelfPermission(Context context, string permission) => Permission.Granted;
    }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        /// <summary>
        /// This stub only prints the permissions. On Android this call shows the system permission
        /// dialog, and the answer comes back through the activity's OnRequestPermissionsResult,
        /// which this stub never calls.
        /// </summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
            => Console.WriteLine($"[android] permissions requested: {string.Join(", ", permissions)}");
    }

    public static class NotificationCompat
    {
        public const int PriorityDefault = 0;
        public const int PriorityHigh = 1;
        public const int VisibilityPublic = 1;

        public class Builder
        {
            private readonly string _channelId;
            private PendingIntent? _contentIntent;
            private string? _title;
            private string? _text;
            private int _smallIcon;
            private int _priority = PriorityDefault;
            private int _visibility;

            public Builder(Context context, string channelId)
            {
                _channelId = channelId;
            }

            public Builder SetContentIntent(PendingIntent intent) { _contentIntent = intent; return this; }
            public Builder SetContentTitle(string? title) { _title = title; return this; }
            public Builder SetContentText(string? text) { _text = text; return this; }
            public Builder SetSmallIcon(int icon) { _smallIcon = icon; return this; }
            public Builder SetPriority(int priority) { _priority = priority; return this; }
            public Builder SetVisibility(int visibility) { _visibility = visibility; return this; }

            public Notification Build() => new()
            {
                ChannelId = _channelId,
                Title = _title,
                Text = _text,
                SmallIcon = _smallIcon,
                Priority = _priority,
                Visibility = _visibility,
                ContentIntent = _contentIntent
            };
        }
    }

    public class NotificationManagerCompat
    {
        private NotificationManagerCompat()
        {
        }

        public static NotificationManagerCompat From(Context context) => new();

        public void Notify(int id, Notification notification) => NotificationManager.Instance.Notify(id, notification);
    }
}
