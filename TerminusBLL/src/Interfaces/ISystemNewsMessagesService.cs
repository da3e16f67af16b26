/*
 * Declares fetching app info together with news messages and exposing both as properties. It also
 * carries keyed notify and subscribe members and adds or removes a subscription message.
 */
using Terminus.DAL.Models.LocalModels.System;
using AppInfo = Terminus.DAL.Models.LocalModels.System.AppInfo;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Terminus.BLL.Interfaces
{
    public interface ISystemNewsMessagesService
    {

        Task<(AppInfo AppInfo, List<NewsMessage> Messages)> FetchMessagesAsync();

        /// <summary>
        /// An ObservableCollection raises change notifications as items are added or removed.
        /// </summary>
        ObservableCollection<NewsMessage> NewsMessages { get; }
        AppInfo AppInfo { get; }

        Task Notify(string key, string message, int duration = 30);
        void Subscribe(string key, Action<object> callback);
        void Unsubscribe(string key);

        void NotifySubscribers(string key, object data);

        Task AddSubscriptionMessageAsync();
        Task RemoveSubscriptionMessageAsync();
    }
}
