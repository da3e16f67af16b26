/*
 * Reacts to device connectivity changes. When internet access appears, it starts the merge
 * service's tasks and posts an online message to subscribers under the "events" key. On any other
 * state, it logs and posts an offline message. The handler is attached in the constructor, so
 * events are handled from construction onward; StartMonitoring and StopMonitoring complete at once
 * and neither attaches nor detaches it.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Networking;
using Terminus.BLL.Interfaces;
using Terminus.Settings;

namespace Terminus.BLL.Services.NetworkMonitor
{
    public class NetworkMonitor: INetworkMonitor
    {
        private readonly IConnectivity _connectivity;
        private readonly ISlackLogger _slackLogger;
        private readonly IMergeService _mergeService;
        private readonly INotificationEventService _notificationEventService;
        public NetworkMonitor(IConnectivity connectivity, ISlackLogger slackLogger, IMergeService mergeService, INotificationEventService notificationEventService)
        {
            _connectivity = connectivity;
            _slackLogger = slackLogger;
            _mergeService = mergeService;
            _connectivity.ConnectivityChanged += OnConnectivityChanged;
            _notificationEventService = notificationEventService;
        }

        public Task StartMonitoring()
        {
            return Task.CompletedTask;
        }

        public Task StopMonitoring()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only NetworkAccess.Internet counts as online, and every other value, including
        /// constrained or local-only access, takes the offline branch. A failure in StartTasks is
        /// logged, and the online notification is still sent afterwards.
        /// </summary>
        private async void OnConnectivityChanged(object? sender, ConnectivityChangedEventArgs e)
        {
            if (e.NetworkAccess == NetworkAccess.Internet)
            {
                try
                {
                    if (_mergeService != null)
                        await _mergeService.StartTasks();
                }
                catch (Exception ex)
                {
                    await _slackLogger.LogAsync($"Failed to start tasks: {ex.Message}");
                }
                _notificationEventService.Notify("events", "Connectivity changed to online.");
            }
            else
            {
                await _slackLogger.LogAsync("Connectivity changed to offline.");
                _notificationEventService.Notify("events", "Connectivity changed to offline.");
            }
        }
    }
}
