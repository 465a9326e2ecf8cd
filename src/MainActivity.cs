/*
 * Android entry activity: on creation it asks for notification permission on Android 13+ and
 * registers two notification channels, then forwards resume and new-intent events to MAUI. A new
 * intent that carries a notification message id becomes an FCMMessageClick message for the app,
 * and its notification is cleared; that intent does not reach MAUI.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using CommunityToolkit.Mvvm.Messaging;
using RalriVel.Messages;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;

namespace RalriVel
{
    /// <summary>
    /// The listed configuration changes are handled by the running activity instead of recreating
    /// it, so rotation or theme switches keep page state. The filters let the custom action and
    /// VIEW links with the given scheme and two hosts start it.
    /// </summary>
    [Activity(Theme = "@style/Maui.SplashTheme", 
        MainLauncher = true,
        ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density, 
        ScreenOrientation = ScreenOrientation.Portrait)]
    [IntentFilter(new[] { "ACTION_XE_APP_ACTION" },
        Categories = new[] { "android.intent.category.DEFAULT" })]
    [IntentFilter(new[] { "android.intent.action.VIEW" },
        Categories = new[] { "android.intent.category.DEFAULT", "android.intent.category.BROWSABLE" },
        DataScheme = "egdsmobile",
        DataHosts = new[] { "paymentcheck", "paymentfail" }
    )]
    public class MainActivity : MauiAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Request Permission
            if (OperatingSystem.IsAndroidVersionAtLeast(33))
            {
                // POST_NOTIFICATIONS is a runtime permission from API 33, so it is requested only
                // while denied; request code 1 tags the answer.
                if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.PostNotifications) == Permission.Denied)
                {
                    ActivityCompat.RequestPermissions(this, new string[] { Android.Manifest.Permission.PostNotifications }, 1);
                }
            }

            // Create Channel
            CreateNotificationChannel();
        }

        protected override void OnResume()
        {
            base.OnResume();
            Platform.OnResume(this);
        }

        protected override void OnNewIntent(global::Android.Content.Intent intent)
        {
            base.OnNewIntent(intent);

            // A tap on an app notification carries MidaroMsgId; such intents are handled here
            // and not passed on to MAUI.
            if (intent?.Extras is not null)
            {
                var messageId = intent.Extras.GetString("MidaroMsgId");
                if (!string.IsNullOrWhiteSpace(messageId))
                {
                    WeakReferenceMessenger.Default.Send(new FCMMessageClick(messageId));
                    // Example: extra "42" sends the message and cancels notification 42, because
                    // the notification id is taken to equal the message id; "abc" still sends the
                    // message but cancels nothing.
                    if (int.TryParse(messageId, out int messageIdInt))
                    {
                        var manager = (NotificationManager)GetSystemService(Context.NotificationService);

                        manager.Cancel(messageIdInt);
                    }

                    return;
                }
            }

            Platform.OnNewIntent(intent);
        }

        private void CreateNotificationChannel()
        {
            if (!OperatingSystem.IsAndroidVersionAtLeast(26))
            {
                return;
            }

            // Creating a channel whose id already exists adds no duplicate, so running this on
            // every OnCreate is harmless; High importance lets the Important channel show heads-up
            // alerts.
            var channelGeneral = new NotificationChannel("General", "Общие уведомления", NotificationImportance.Default)
            {
                Description = "Уведомления MIDARO"
            };

            var channelImportant = new NotificationChannel("Important", "Срочные уведомления", NotificationImportance.High)
            {
                Description = "Срочные уведомления MIDARO"
            };

            var manager = (NotificationManager)GetSystemService(Context.NotificationService);

            manager.CreateNotificationChannel(channelGeneral);
            manager.CreateNotificationChannel(channelImportant);
        }
    }
}
