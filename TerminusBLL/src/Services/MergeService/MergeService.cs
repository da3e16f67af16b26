/*
 * Starts and stops the app's background work as one unit: the central hub connection, the device
 * list sync, and the general, avatar, removal, system, ping and incoming-call pollers.
 * StartTasksAsync and StartTasks run the same steps in the same order. StopTasks undoes them,
 * stopping the hub first and then each poller. ClosedManuallyAsync is passed false before
 * connecting and true before stopping.
 */
using Terminus.BLL.Interfaces;
using Terminus.BLL.Services.SupportServices;

namespace Terminus.BLL.Services.MergeService
{
    /// <summary>
    /// Service for managing merge operations.
    /// </summary>
    public class MergeService : IMergeService
    {
        private readonly ICentralHubClient _hubClient;
        private readonly IPollingService _pollingService;
        private readonly IPollingUserAvatarService _pollingUserAvatarService;
        private readonly IRemovalPollingService _removalPollingService;
        private readonly IPollingServiceSystem _pollingServiceSystem;
        /// <summary>
        /// Taken as the concrete PingService rather than an interface, unlike the other
        /// dependencies.
        /// </summary>
        private readonly PingService _pingService;
        private readonly IIncomingCallPollingService _incomingCallPollingService;

        /// <summary>
        /// Constructor for MergeService.
        /// </summary>
        /// <param name="pingService">The ping service.</param>
        /// <param name="pollingServiceSystem">The polling service system.</param>
        /// <param name="removalPollingService">The removal polling service.</param>
        /// <param name="pollingService">The polling service.</param>
        /// <param name="hubClient">The CentralHub client.</param>
        /// <param name="pollingUserAvatarService">The polling user avatar service.</param>
        public MergeService(
            PingService pingService,
            IPollingServiceSystem pollingServiceSystem,
            IRemovalPollingService removalPollingService,
            IPollingService pollingService,
            ICentralHubClient hubClient,
            IPollingUserAvatarService pollingUserAvatarService,
            IIncomingCallPollingService incomingCallPollingService)
        {
            _incomingCallPollingService = incomingCallPollingService;
            _hubClient = hubClient;
            _pollingService = pollingService;
            _pollingUserAvatarService = pollingUserAvatarService;
            _removalPollingService = removalPollingService;
            _pollingServiceSystem = pollingServiceSystem;
            _pingService = pingService;
        }

        /// <summary>
        /// Starts the merge tasks.
        /// </summary>
        public async Task StartTasksAsync()
        { 
            // Set to false before connecting; StopTasks sets it to true before stopping the hub.
            await _hubClient.ClosedManuallyAsync(false);

            await _hubClient.ProceedConnection();
            // Runs only after ProceedConnection has completed, since both hub calls above are
            // awaited first.
            _hubClient.MultiDevice.SyncDevicesList();
            // The pollers are started without awaiting, so this method returns once each Start
            // call returns.
            _pollingService.Start();

            _pollingUserAvatarService.Start();
            _removalPollingService.Start();
            _pollingServiceSystem.Start(); 

            _pingService.Start();
            _incomingCallPollingService.StartPollingAsync();
        }

        /// <summary>
        /// Runs the same sequence as StartTasksAsync, so a change to one must be copied to the
        /// other to keep both entry points alike.
        /// </summary>
        public async Task StartTasks()
        {
            await _hubClient.ClosedManuallyAsync(false);
            await _hubClient.ProceedConnection();

            _hubClient.MultiDevice.SyncDevicesList();
            _pollingService.Start();

            _pollingUserAvatarService.Start();
            _removalPollingService.Start();
            _pollingServiceSystem.Start(); 

            _pingService.Start();
            _incomingCallPollingService.StartPollingAsync();
        }

        public async Task StopTasks()
        {
            // Marks the close as manual before StopAsync, reversing the start order, and stops the
            // pollers only after the hub.
            await _hubClient.ClosedManuallyAsync(true);
            await _hubClient.StopAsync();

            _pollingService.Stop();
            _pollingUserAvatarService.Stop();
            _removalPollingService.Stop();
            _pollingServiceSystem.Stop(); 

            _pingService.Stop();
            _incomingCallPollingService.StopPollingAsync();
        }

    }
}
