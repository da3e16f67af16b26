/*
 * Holds one callback per key and delivers a message only to the callback registered under the
 * given key, calling it synchronously on the caller's thread. Unlike the lock-based service, the
 * dictionary here is not guarded by any lock.
 */
using Terminus.BLL.Interfaces;

namespace Terminus.BLL.Services.NotificationEventService
{
    public class NotificationEventServiceSync : INotificationEventServiceSync
    {
        private readonly ISlackLogger _slackLogger;

        // Dictionary to hold subscribers for different message types
        private readonly Dictionary<string, Action<object>> _callbacks = new();

        public NotificationEventServiceSync(ISlackLogger slackLogger)
        {
            _slackLogger = slackLogger;
        }

        public async Task Notify(string key, string message, int duration = 30)
        {
            try
            {
                NotifySubscribers(key, message);
            }
            catch (Exception e)
            {
                await _slackLogger.LogAsync("NotificationEventServiceSync: " + e.Message);
            }
        }

        // Synchronous subscribe
        public void Subscribe(string key, Action<object> callback)
        {
            // Replaces any existing callback for the key.
            _callbacks[key] = callback;
        }

        // Synchronous unsubscribe
        public void Unsubscribe(string key)
        {
            _callbacks.Remove(key);
        }

        // Synchronous notify
        public void NotifySubscribers(string key, object data)
        {
            // A key with no callback is ignored silently, and a callback that throws is logged
            // together with its key and not rethrown.
            if (_callbacks.TryGetValue(key, out var callback))
            {
                try
                {
                    // Invoke the callback synchronously
                    callback(data);
                }
                catch (Exception e)
                {
                    _slackLogger.LogAsync($"NotificationEventServiceSync Error in callback for key '{key}': {e.Message}");
                }
            }
        }
    }
}
