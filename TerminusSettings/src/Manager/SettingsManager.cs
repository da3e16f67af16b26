/*
 * Copies required configuration values from a caller-supplied string dictionary into
 * GlobalSettings when constructed, and later serves any stored value by key. Each of the eleven
 * keys is checked in a fixed order. The first missing one stops the load with
 * KeyNotFoundException, and the keys checked before it stay written to GlobalSettings.
 */
using System.Collections.Generic;

using Terminus.Settings.Settings;

namespace Terminus.Settings.Manager
{
    public class SettingsManager
    {
        /// <summary>
        /// Holds the caller's dictionary itself, not a copy, so entries the caller adds or changes
        /// later are visible to GetSetting.
        /// </summary>
        private readonly Dictionary<string, string> _settings;

        public SettingsManager(Dictionary<string, string> settings)
        {
            _settings = settings;

            // Runs the load before the constructor returns, so a missing key makes construction
            // fail and no manager object is obtained.
            InitializeSettings();
        }

        /// <summary>
        /// Only presence is checked, so a key mapped to an empty string passes and overwrites the
        /// default. Lookups use the dictionary's own comparer, so case sensitivity depends on how
        /// the caller built it. Calling this again rewrites all eleven values from the same
        /// dictionary.
        /// </summary>
        public void InitializeSettings()
        {
            if (_settings.TryGetValue("SLACK_WEBHOOK", out var key))
            {
                GlobalSettings.Instance.SLACK_WEBHOOK = key;
            }
            else
            {
                throw new KeyNotFoundException("Key 'SLACK_WEBHOOK' not found in settings.");
            }

            if (_settings.TryGetValue("SIGNAL_URL_CENTRAL", out var signalUrlCentral))
            {
                GlobalSettings.Instance.SIGNAL_URL_CENTRAL = signalUrlCentral;
            }
            else
            {
                throw new KeyNotFoundException("Key 'SIGNAL_URL_CENTRAL' not found in settings.");
            }

            if (_settings.TryGetValue("SERVER_URL", out var serverUrl))
            {
                GlobalSettings.Instance.SERVER_URL = serverUrl;
            }
            else
            {
                throw new KeyNotFoundException("Key 'SERVER_URL' not found in settings.");
            }

            if (_settings.TryGetValue("FILES_SERVER_URL", out var filesServerUrl))
            {
                GlobalSettings.Instance.FILES_SERVER_URL = filesServerUrl;
            }
            else
            {
                throw new KeyNotFoundException("Key 'FILES_SERVER_URL' not found in settings.");
            }

            // For example, a dictionary without DB_NAME leaves SLACK_WEBHOOK through
            // FILES_SERVER_URL set and then throws here, so ENCRYPTION_KEY and the keys after it
            // keep their previous values.
            if (_settings.TryGetValue("DB_NAME", out var dbName))
            {
                GlobalSettings.Instance.DB_NAME = dbName;
            }
            else
            {
                throw new KeyNotFoundException("Key 'DB_NAME' not found in settings.");
            }
            
            if (_settings.TryGetValue("ENCRYPTION_KEY", out var encryptionKey))
            {
                GlobalSettings.Instance.ENCRYPTION_KEY = encryptionKey;
            }
            else
            {
                throw new KeyNotFoundException("Key 'ENCRYPTION_KEY' not found in settings.");
            }
            if (_settings.TryGetValue("API_USER_DATA", out var apiUserData))
            {
                GlobalSettings.Instance.API_USER_DATA = apiUserData;
            }
            else
            {
                throw new KeyNotFoundException("Key 'API_USER_DATA' not found in settings.");
            }
            if (_settings.TryGetValue("API_LOGS", out var apiLogs))
            {
                GlobalSettings.Instance.API_LOGS = apiLogs;
            }
            else
            {
                throw new KeyNotFoundException("Key 'API_LOGS' not found in settings.");
            }
            if (_settings.TryGetValue("API_AUTH", out var apiAUTH))
            {
                GlobalSettings.Instance.API_AUTH = apiAUTH;
            }
            else
            {
                throw new KeyNotFoundException("Key 'API_AUTH' not found in settings.");
            }

            if (_settings.TryGetValue("API_MULTIDEVICE", out var apiMULTIDEVICE))
            {
                GlobalSettings.Instance.API_MULTIDEVICE = apiMULTIDEVICE;
            }
            else
            {
                throw new KeyNotFoundException("Key 'API_MULTIDEVICE' not found in settings.");
            }

            if (_settings.TryGetValue("API_KEY", out var apiKey))
            {
                GlobalSettings.Instance.API_KEY = apiKey;
            }
            else
            {
                throw new KeyNotFoundException("Key 'API_KEY' not found in settings.");
            }
        }
        /// <summary>
        /// Works for any key in the dictionary, not only the eleven loaded above, and throws
        /// KeyNotFoundException naming the key instead of returning null.
        /// </summary>
        public string GetSetting(string key)
        {
            if (_settings.TryGetValue(key, out var value))
            {
                return value;
            }
            throw new KeyNotFoundException($"Setting '{key}' not found.");
        }
    }
}
