using System.IO;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace RalriVel
{
    /// <summary>
    /// Global application settings.
    /// </summary>
    public class GlobalSetting
    {
        /// <summary>
        /// The live and staging hosts swap roles in SetTesting; one is always the base and the
        /// other the cross endpoint. The RALRIVEL_SERVER setting, when given, stands for both.
        /// </summary>
        private static readonly string _clientURL = Environment.GetEnvironmentVariable("RALRIVEL_SERVER") ?? "https://client.service.example";
        private static readonly string _stagingURL = Environment.GetEnvironmentVariable("RALRIVEL_SERVER") ?? "https://staging.service.example";

        string _baseEndpoint;
        string _crossEndpoint;
        string _tokenEndpoint;
        string _addressEndpoint;
        string _barrierEndpoint;
        string _barrierCrossEndpoint;
        string _claimEndpoint;
        string _financesEndpoint;
        string _fcmEndpoint;

        readonly string _dbFileName = "MidaroMob.db3";

        /// <summary>
        /// Starts on the live server so the endpoints are never null before settings are applied.
        /// </summary>
        public GlobalSetting() {
            SetTesting(false);
        }

        /// <summary>
        /// Current application version.
        /// </summary>
        public string Version {
            get => "3.0.17";
        }

        /// <summary>
        /// Current client version.
        /// </summary>
        public string ClientVersion {
            get => "1.3";
        }

        /// <summary>
        /// Current platform e.g. ClientId='AndroidApp_1.0'.
        /// </summary>
        public string ClientId {
            // Built from the platform name and ClientVersion, e.g. "AndroidApp_1.3" on Android.
            get => $"{DeviceInfo.Platform}App_{ClientVersion}";
        }

        /// <summary>
        /// Hash client.
        /// </summary>
        public string ClientSecret {
            get => "CLIENT_SECRET_PLACEHOLDER";
        }

        public string AddressEndpoint {
            get => _addressEndpoint;
        }

        public string BarrierEndpoint {
            get => _barrierEndpoint;
        }

        public string BarrierCrossEndpoint {
            get => _barrierCrossEndpoint;
        }

        public string ClaimEndpoint {
            get => _claimEndpoint;
        }

        public string FinancesEndpoint {
            get => _financesEndpoint;
        }

        public string TokenEndpoint {
            get => _tokenEndpoint;
        }

        /// <summary>
        /// Local path to sqlite database.
        /// </summary>
        public string DbFileName {
            // Resolved on each read against the app data directory, so the file lives in private
            // app storage.
            get => Path.Combine(FileSystem.AppDataDirectory, _dbFileName);
        }

        /// <summary>
        /// Presentation about the app.
        /// </summary>
        public string VideoPresentation {
            get => "https://youtu.be/wduJvXBbLVo";
        }

        public string FCMEndpoint
        {
            get => _fcmEndpoint;
        }

        /// <summary>
        /// Инициализация настроек при старте и переключение endpoint-ов.
        /// </summary>
        public void SetTesting(bool isOn)
        {
            // Switching changes only these fields; callers holding an endpoint string read earlier
            // keep the old host.
            if (isOn)
            {
                _baseEndpoint = _stagingURL;
                _crossEndpoint = _clientURL;
            }
            else
            {
                _baseEndpoint = _clientURL;
                _crossEndpoint = _stagingURL;
            }

            _tokenEndpoint = _baseEndpoint + "/oauth/token";
            _addressEndpoint = _baseEndpoint + "/mobile1/barrier/addresses";
            _barrierEndpoint = _baseEndpoint + "/mobile1/barrier/open";
            // The cross-open request always goes to the opposite server from the current base, so
            // in testing mode it targets live and vice versa.
            _barrierCrossEndpoint = _crossEndpoint + "/mobile1/barrier/crossopen";
            _claimEndpoint = _baseEndpoint + "/mobile1/claim";
            _financesEndpoint = _baseEndpoint + "/mobile1/finances";
            _fcmEndpoint = _baseEndpoint + "/mobile1/fcm/SyncNotifications";
        }

        /// <summary>
        /// Shared instance created at type load, so the constructor's live-server setup runs before
        /// first use.
        /// </summary>
        public static GlobalSetting Instance { get; } = new GlobalSetting();
    }
}
