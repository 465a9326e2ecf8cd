// Stand-in for Firebase.Messaging: the service base class and the remote message. A test or the host
// plays Firebase by calling OnNewToken / OnMessageReceived on the app's service.
using Android.App;

namespace Firebase.Messaging
{
    public class FirebaseMessagingService : Service
    {
        public virtual void OnNewToken(string token)
        {
        }

        public virtual void OnDeletedMessages()
        {
        }

        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }
    }

    public class RemoteMessage
    {
        private readonly Notification? _notification;

        public RemoteMessage(IDictionary<string, string>? data, Notification? notification = null)
        {
            Data = data;
            _notification = notification;
        }

        public IDictionary<string, string>? Data { get; }

        public Notification? GetNotification() => _notification;

        public class Notification
        {
            public Notification(string? title, string? body)
            {
                Title = title;
                Body = body;
            }

            public string? Title { get; }
            public string? Body { get; }
        }
    }
}
