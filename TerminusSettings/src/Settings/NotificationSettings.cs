/*
 * Stores a single notification action string on one lazily created instance, null until set.
 */
namespace Terminus.Settings.Settings
{
    public class NotificationSettings
    {
        private static NotificationSettings? _instance;
        public static NotificationSettings Instance => _instance ?? (_instance = new NotificationSettings());

        public string? ACTION { get; set; }
    }
}
