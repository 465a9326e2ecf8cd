/*
 * Receives Firebase Cloud Messaging callbacks on Android and passes them to the app through
 * WeakReferenceMessenger. A new token is stored in Preferences under "fcm_token" and broadcast as
 * FCMSync after a 2 second delay. A deleted-messages callback broadcasts FCMSync with an empty
 * string. Each incoming data message is copied into a dictionary, gets the notification title and
 * body when present, is broadcast as FCMMessage and is then shown as a local notification if it
 * carries the required keys.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

using Android.App;
using Android.Content;

using AndroidX.Core.App;

using Firebase.Messaging;

using Microsoft.Maui.Storage;

using CommunityToolkit.Mvvm.Messaging;

using RalriVel.Messages;
using System;

namespace RalriVel.Platforms.Android
{
    [Service(Exported = true)]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class FirebaseService : FirebaseMessagingService
    {
        public override void OnNewToken(string token)
        {
            base.OnNewToken(token);

            // возможно не нужно, но на всякий случай
            Task.Run(async () =>
            {
                // The store and the broadcast run on a thread-pool thread 2 seconds after the
                // callback, not before OnNewToken returns.
                await Task.Delay(2000);
                Preferences.Default.Set("fcm_token", token);
                WeakReferenceMessenger.Default.Send(new FCMSync(token));
            });
        }

        public override void OnDeletedMessages()
        {
            base.OnDeletedMessages();

            // возможно не нужно, но на всякий случай
            WeakReferenceMessenger.Default.Send(new FCMSync(string.Empty));
        }

        public override void OnMessageReceived(RemoteMessage message)
        {
            base.OnMessageReceived(message);

            // A message without a data payload is dropped, even when it has a notification part.
            if (message.Data == null)
                return;

            // Copying leaves message.Data untouched; Add throws if the payload already has a title
            // or body key.
            var msg = new Dictionary<string, string>(message.Data);
            var notification = message.GetNotification();
            if (notification != null)
            {
                msg.Add("title", notification.Title);
                msg.Add("body", notification.Body);
            }

            // Subscribers get the message before the local notification is built, both on a
            // thread-pool thread.
            Task.Run(() =>
            {
                WeakReferenceMessenger.Default.Send(new FCMMessage(msg));

                SendLocalNotification(msg);
            });
        }

        private void SendLocalNotification(IReadOnlyDictionary<string, string> msg)
        {
            try
            {
                // All five keys must be present, or the method returns without showing anything.
                if (!msg.TryGetValue("egdsid", out var sId) || !msg.TryGetValue("title", out var title) || !msg.TryGetValue("body", out var body) ||
                    !msg.TryGetValue("egdspriority", out var sPriority) || !msg.TryGetValue("egdscreated", out var created))
                {
                    return;
                }

                // The parsed id is both the pending-intent request code and the notification id,
                // so a later message with the same id replaces the notification already shown.
                if (!int.TryParse(sId, out int id))
                {
                    return;
                }

                // Only the exact string "high" selects the Important channel; any other value,
                // including empty, goes to General.
                bool highPriority = sPriority == "high";
                string channel = highPriority ? "Important" : "General";

                Intent intent = new Intent(this, typeof(MainActivity));
                intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                // The id travels as its original string in the MidaroMsgId extra, which
                // MainActivity receives when the notification is tapped.
                intent.PutExtra("MidaroMsgId", sId);


                PendingIntent pendingIntent;
                // The immutable flag is set only on API 23 and later. The message id is the request
                // code: intents that differ only in extras share one pending intent per code.
                if (OperatingSystem.IsAndroidVersionAtLeast(23))
                    pendingIntent = PendingIntent.GetActivity(this, id, intent, PendingIntentFlags.Immutable | PendingIntentFlags.OneShot);
                else
                    pendingIntent = PendingIntent.GetActivity(this, id, intent, PendingIntentFlags.OneShot);

                var notificationBuilder = new NotificationCompat.Builder(this, channel)
                    .SetContentIntent(pendingIntent)
                    .SetContentTitle(title)
                    .SetContentText(body)
                    .SetSmallIcon(Resource.Mipmap.appicon);

                // On API 26 and later the channel importance governs display; the priority is set
                // here only below it, where it takes effect.
                if (!OperatingSystem.IsAndroidVersionAtLeast(26) && highPriority)
                    notificationBuilder.SetPriority(NotificationCompat.PriorityHigh);

                notificationBuilder.SetVisibility(NotificationCompat.VisibilityPublic);

                var notification = notificationBuilder.Build();
                NotificationManagerCompat.From(this).Notify(id, notification);
            }
            catch (Exception e)
            {
                // Any failure is only traced; the message has already been broadcast by this
                // point.
                Trace.WriteLine($"{DateTime.Now:HH:mm:ss.fff} Notification not shown: {e.Message}");
            }
        }
    }
}
