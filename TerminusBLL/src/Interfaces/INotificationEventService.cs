/*
 * Declares keyed notifications: callbacks subscribe and unsubscribe by a string key, and Notify's
 * duration defaults to 30.
 */
using System;

namespace Terminus.BLL.Interfaces
{
    public interface INotificationEventService
    {

        Task Notify(string key, string message, int duration = 30);

        void Subscribe(string key, Action<object> callback);
        void Unsubscribe(string key);

        void NotifySubscribers(string key, object data);

    }
}
