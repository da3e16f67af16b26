/*
 * Holds the server addresses, database name, keys and API endpoints for the whole app in one
 * lazily created instance. Every value starts as an empty string and is overwritten by
 * SettingsManager.InitializeSettings, which sets all eleven from its dictionary.
 */
namespace Terminus.Settings.Settings
{
    public class GlobalSettings
    {
        private static GlobalSettings? _instance;
        public static GlobalSettings Instance => _instance ?? (_instance = new GlobalSettings());
        public string SLACK_WEBHOOK { get; set; } = string.Empty;
        public string DB_NAME { get; set; } = string.Empty;
        public string ENCRYPTION_KEY { get; set; } = string.Empty;
        public string SIGNAL_URL_CENTRAL { get; set; } = string.Empty;
        public string SERVER_URL { get; set; } = string.Empty;
        public string FILES_SERVER_URL { get; set; } = string.Empty;
        public string API_KEY { get; set; } = string.Empty;
        public string API_AUTH { get; set; } = string.Empty;
        public string API_USER_DATA { get; set; } = string.Empty;
        public string API_LOGS { get; set; } = string.Empty;
        public string API_MULTIDEVICE { get; set; } = string.Empty;
    }
}
