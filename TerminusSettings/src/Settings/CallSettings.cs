/*
 * Keeps the details of the current call, including its session key and nonce, in one lazily
 * created instance. All values start null and are plain properties, so changing them raises no
 * notifications.
 */
using System;

namespace Terminus.Settings.Settings
{
    public class CallSettings
    {
        private static CallSettings? _instance;
        public static CallSettings Instance => _instance ?? (_instance = new CallSettings());

        public string? CURRENT_CALL_USER_USERNAME { get;  set; } = null;
        public string? CURRENT_CALL_UNIQUE_ID { get; set; } = null;
        public string? CURRENT_CALL_PARTICIPANT_UNIQUE_ID { get; set; } = null;
        public Guid? CURRENT_CALL_ID { get;  set; } = null;
        public Guid? PREVIOUS_CALL_ID { get;  set; } = null;
        public string? SESSION_KEY { get;  set; } = null;
        public string? SESSION_NONCE { get;  set; } = null;
    }
}
