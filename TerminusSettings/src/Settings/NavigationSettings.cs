/*
 * Records which chat is currently open, as a nullable ID on one lazily created instance.
 */
using System;

namespace Terminus.Settings.Settings
{
    public class NavigationSettings
    {
        private static NavigationSettings? _instance;
        public static NavigationSettings Instance => _instance ?? (_instance = new NavigationSettings());

        public Guid? CURRENT_CHAT_ID { get; set; }
    }
}
