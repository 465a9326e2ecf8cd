// Stand-in for Android's Android.OS, Android.Runtime, Android.Content(.PM) and Android.Manifest members
// that the app's Android files use.
namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2
    }
}

namespace Android.OS
{
    /// <summary>
    /// A string map, as Android's Bundle holds an intent's extras.
    /// </summary>
    public class Bundle
    {
        private readonly Dictionary<string, string?> _values = new();

        public string? GetString(string key) => _values.TryGetValue(key, out var value) ? value : null;

        public void PutString(string key, string? value) => _values[key] = value;
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800,
        Density = 0x1000
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }
}
