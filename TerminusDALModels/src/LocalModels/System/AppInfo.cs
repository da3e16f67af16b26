/*
 * Holds an app name and version; the version maps to the JSON key "app_version".
 */
using System.Text.Json.Serialization;

namespace Terminus.DAL.Models.LocalModels.System
{
    public class AppInfo
    {
        public string Name { get; set; }

        [JsonPropertyName("app_version")]
        public string AppVersion { get; set; }
    }
}
