// Stand-in for the phone's part of MAUI Essentials that is left unimplemented on plain net10.0:
// preferences (kept in a file in the app data folder), file system, connectivity, device info and
// display, app info, launcher, browser, clipboard and SMS. Install sets them through Essentials'
// internal SetDefault/SetCurrent members.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace Android.StandIn;

internal static class Essentials
{
    /// <summary>Setting that names the app data folder.</summary>
    public const string AppDataVariable = "RALRIVEL_APPDATA";

    public static void Install()
    {
        var appData = Environment.GetEnvironmentVariable(AppDataVariable);
        if (string.IsNullOrWhiteSpace(appData))
            appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalriVel");
        Directory.CreateDirectory(appData);

        var fileSystem = new FileSystemStandIn(appData);
        Set(typeof(FileSystem), "SetCurrent", fileSystem);
        Set(typeof(Preferences), "SetDefault", new PreferencesStandIn(Path.Combine(appData, "preferences.json")));
        Set(typeof(Connectivity), "SetCurrent", new ConnectivityStandIn());
        Set(typeof(DeviceInfo), "SetCurrent", new DeviceInfoStandIn());
        Set(typeof(DeviceDisplay), "SetCurrent", new DeviceDisplayStandIn());
        Set(typeof(AppInfo), "SetCurrent", new AppInfoStandIn());
        Set(typeof(Launcher), "SetDefault", new LauncherStandIn());
        Set(typeof(Browser), "SetDefault", new BrowserStandIn());
        Set(typeof(Clipboard), "SetDefault", new ClipboardStandIn());
        Set(typeof(Sms), "SetDefault", new SmsStandIn());
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [(Func<bool>)(() => UiThread.IsCurrent), (Action<Action>)UiThread.Post]);
    }

    private static void Set(Type essentials, string method, object implementation)
        => essentials.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!
            .Invoke(null, [implementation]);

    private sealed class FileSystemStandIn(string appData) : IFileSystem
    {
        public string CacheDirectory => Directory.CreateDirectory(Path.Combine(appData, "cache")).FullName;
        public string AppDataDirectory => appData;
        /// <summary>
        /// Every package file is missing here: the exception is thrown at the call itself rather
        /// than as a faulted task. MAUI instead opens the file from the app package.
        /// </summary>
        public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new FileNotFoundException(filename);
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(false);
    }

    /// <summary>
    /// Values kept as invariant strings in a JSON file, saved on every change.
    /// </summary>
    private sealed class PreferencesStandIn : IPreferences
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _values;

        public PreferencesStandIn(string path)
        {
            _path = path;
            _values = File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
                : new();
        }

        private static string Key(string key, string? sharedName) => string.IsNullOrEmpty(sharedName) ? key : $"{sharedName}/{key}";

        public bool ContainsKey(string key, string? sharedName = null)
        {
            lock (_values) return _values.ContainsKey(Key(key, sharedName));
        }

        public void Remove(string key, string? sharedName = null)
        {
            lock (_values) { _values.Remove(Key(key, sharedName)); Save(); }
        }

        public void Clear(string? sharedName = null)
        {
            lock (_values)
            {
                foreach (var key in _values.Keys.Where(k => string.IsNullOrEmpty(sharedName) ? !k.Contains('/') : k.StartsWith(sharedName + "/")).ToList())
                    _values.Remove(key);
                Save();
            }
        }

        public void Set<T>(string key, T value, string? sharedName = null)
        {
            lock (_values)
            {
                if (value is null)
                    _values.Remove(Key(key, sharedName));
                else
                    _values[Key(key, sharedName)] = value switch
                    {
                        DateTime dt => dt.ToBinary().ToString(CultureInfo.InvariantCulture),
                        DateTimeOffset dto => dto.ToString("O", CultureInfo.InvariantCulture),
                        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                        _ => value.ToString()!
                    };
                Save();
            }
        }

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            string? text;
            lock (_values)
                if (!_values.TryGetValue(Key(key, sharedName), out text))
                    return defaultValue;
            object value = typeof(T) == typeof(DateTime) ? DateTime.FromBinary(long.Parse(text, CultureInfo.InvariantCulture))
                : typeof(T) == typeof(DateTimeOffset) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture)
                : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            return (T)value;
        }

        private void Save() => File.WriteAllText(_path, JsonSerializer.Serialize(_values));
    }

    private sealed class ConnectivityStandIn : IConnectivity
    {
        public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.WiFi];
        public NetworkAccess NetworkAccess => NetworkAccess.Internet;
        /// <summary>
        /// Unlike MAUI, this stub reports WiFi with internet access at all times, and the event
        /// never fires because handlers are discarded.
        /// </summary>
        public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
    }

    private sealed class DeviceInfoStandIn : IDeviceInfo
    {
        public string Model => "Stand-in phone";
        public string Manufacturer => "Stand-in";
        public string Name => "Stand-in phone";
        public string VersionString => "13";
        public Version Version => new(13, 0);
        public DevicePlatform Platform => DevicePlatform.Android;
        public DeviceIdiom Idiom => DeviceIdiom.Phone;
        public DeviceType DeviceType => DeviceType.Virtual;
    }

    private sealed class DeviceDisplayStandIn : IDeviceDisplay
    {
        public bool KeepScreenOn { get; set; }
        public DisplayInfo MainDisplayInfo { get; } = new(1080, 2340, 2.75, DisplayOrientation.Portrait, DisplayRotation.Rotation0, 60);
        /// <summary>
        /// KeepScreenOn is only stored and affects no screen. The change event never fires, so the
        /// display info stays fixed at these values.
        /// </summary>
        public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
    }

    private sealed class AppInfoStandIn : IAppInfo
    {
        public string PackageName => "com.ralrivel.app";
        public string Name => "RalriVel";
        public string VersionString => "1.0";
        public Version Version => new(1, 0);
        public string BuildString => "1";
        public void ShowSettingsUI() => Phone.Print("app settings shown");
        public AppTheme RequestedTheme => Phone.SystemTheme;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }

    /// <summary>
    /// The phone has a browser, dialer, mail, SMS and the messengers installed; other schemes have no
    /// app to open them.
    /// </summary>
    private sealed class LauncherStandIn : ILauncher
    {
        private static readonly string[] s_schemes = ["http", "https", "tel", "mailto", "sms", "viber", "whatsapp", "tg"];

        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(s_schemes.Contains(uri.Scheme));

        public Task<bool> OpenAsync(Uri uri)
        {
            if (!s_schemes.Contains(uri.Scheme))
                throw new InvalidOperationException($"No app can open {uri}");
            Phone.Opened.Enqueue(uri.OriginalString);
            Phone.Print($"opened {uri.OriginalString}");
            return Task.FromResult(true);
        }

        /// <summary>
        /// MAUI hands a file request to a viewer app, whereas this stub throws for every request.
        /// </summary>
        public Task<bool> OpenAsync(OpenFileRequest request) => throw new NotSupportedException("No file viewer on this phone");

        public async Task<bool> TryOpenAsync(Uri uri) => await CanOpenAsync(uri) && await OpenAsync(uri);
    }

    private sealed class BrowserStandIn : IBrowser
    {
        /// <summary>
        /// The launch options are ignored, and the call reports success because it only records the
        /// address; no browser is opened.
        /// </summary>
        public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
        {
            Phone.Opened.Enqueue(uri.OriginalString);
            Phone.Print($"browser opened {uri.OriginalString}");
            return Task.FromResult(true);
        }
    }

    private sealed class ClipboardStandIn : IClipboard
    {
        public bool HasText => !string.IsNullOrEmpty(Phone.ClipboardText);

        public Task SetTextAsync(string? text)
        {
            Phone.ClipboardText = text;
            Phone.Print($"copied to clipboard: {text}");
            ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        public Task<string?> GetTextAsync() => Task.FromResult(Phone.ClipboardText);

        public event EventHandler<EventArgs>? ClipboardContentChanged;
    }

    private sealed class SmsStandIn : ISms
    {
        public bool IsComposeSupported => true;

        /// <summary>
        /// MAUI opens the SMS composer, but this stub only queues the body text and prints the
        /// recipients.
        /// </summary>
        public Task ComposeAsync(SmsMessage? message)
        {
            var text = message?.Body ?? string.Empty;
            Phone.SmsComposed.Enqueue(text);
            Phone.Print($"SMS composer opened for [{string.Join(", ", message?.Recipients ?? [])}]: {text}");
            return Task.CompletedTask;
        }
    }
}
