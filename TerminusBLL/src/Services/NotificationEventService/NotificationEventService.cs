/*
 * Keeps one callback per string key in a lock-guarded dictionary and broadcasts messages to them.
 * Notify hands its message to NotifySubscribers, which copies the registered callbacks under the
 * lock and then calls each one outside it, so a callback that subscribes or unsubscribes does not
 * change the collection being walked. Failures in each public method are caught and sent to the
 * Slack logger instead of reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Terminus.BLL.Interfaces;

namespace Terminus.BLL.Services.NotificationEventService
{
    public class NotificationEventService : INotificationEventService
    {
        // Dictionary to hold subscribers for different message types (e.g., userId or route name)
        private readonly Dictionary<string, Action<object>> _callbacks = new();
        private readonly object _callbacksLock = new();
        private readonly ISlackLogger _slackLogger;

        public NotificationEventService(ISlackLogger slackLogger)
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
                await _slackLogger.LogAsync("NotificationEventService: " + e.Message);
            }
        }

        // Method to subscribe to messages (for each user or each page)
        public async void Subscribe(string key, Action<object> callback)
        {
            try
            {
                lock (_callbacksLock)
                {
                    // Indexer assignment replaces any callback already stored under the same key,
                    // so a key holds at most one subscriber.
                    _callbacks[key] = callback;
                }
            }
            catch (Exception e)
            {
                await _slackLogger.LogAsync("NotificationEventService Error on subscribe async: " + e.Message);
            }
        }

        // Method to unsubscribe from messages
        public async void Unsubscribe(string key)
        {
            try
            {
                lock (_callbacksLock)
                {
                    // Removing a key that is not present returns false and changes nothing.
                    _callbacks.Remove(key);
                }
            }
            catch (Exception e)
            {
                await _slackLogger.LogAsync("NotificationEventService Error on unsubscribe async: " + e.Message);
            }
        }

        // Method to notify all subscribers about a new message
        public async void NotifySubscribers(string key, object data)
        {
            try
            {
                Action<object>[] snapshot;
                lock (_callbacksLock)
                {
                    // The key argument plays no part in the lookup: every registered callback gets
                    // the data, whatever key it was stored under.
                    snapshot = _callbacks.Values.ToArray();
                }
                foreach (var item in snapshot)
                {
                    // If one callback throws, the loop stops, the remaining callbacks in the
                    // snapshot are not called, and the exception is logged below.
                    item(data);
                }
            }
            catch (Exception e)
            {
                await _slackLogger.LogAsync("NotificationEventService Error on notify subscribers async: " + e.Message);
            }
        }
    }
}
