/*
 * While started, syncs private chats, group chats and group invites through the central hub on a
 * background loop, pausing two seconds between rounds. Start sets _isRunning and launches the
 * loop; Stop clears the flag and cancels its token, and each sync path checks the flag before
 * doing anything. A round is skipped when AppStateTracker reports the app not accessible or no
 * "auth" value is stored. Otherwise it notifies the chat pages, runs the syncs, and calls
 * OnStartSyncEnded while OnStartSyncEnd is still false.
 */
using Microsoft.Maui.Storage;
using System;
using System.Threading;
using System.Threading.Tasks;
using Terminus.BLL.Interfaces;
using Terminus.Settings.Settings;

namespace Terminus.BLL.Services.ConnectionServices.Polling
{
    public class PollingService : IPollingService
    {
        /// <summary>
        /// Replaced by a new source on each Start; Stop cancels it, and that cancellation is what
        /// ends the loop.
        /// </summary>
        private CancellationTokenSource? _cts = null;
        private bool _isRunning = false;

        private readonly ICentralHubClient _centralHub;
        private readonly INotificationEventService _notificationEventService;
        private readonly INotificationEventServiceSync _notificationEventServiceSync;
        private readonly ISlackLogger _slackLogger;

        /// <summary>
        /// One slot shared by TrySyncAsync and SyncChats, so a loop round, a ForceSyncAsync call
        /// and a SyncChats call wait for one another instead of running together.
        /// </summary>
        private readonly SemaphoreSlim _syncLock = new(1, 1);

        public PollingService (
            ICentralHubClient centralHub,
            ISlackLogger slackLogger,
            INotificationEventService notificationEventService,
            INotificationEventServiceSync notificationEventServiceSync)
        {
            _centralHub = centralHub;
            _slackLogger = slackLogger;
            _notificationEventService = notificationEventService;
            _notificationEventServiceSync = notificationEventServiceSync;
        }

        public bool IsRunning => _isRunning;

        public Task Start()
        {
            if(_isRunning)
            {
                return Task.CompletedTask;
            }

            _isRunning = true;
            _cts = new CancellationTokenSource();

            // The loop task is neither awaited nor stored, so Start returns at once; errors inside
            // the loop are caught and logged there.
            _ = Task.Run(() => PollingLoopAsync(_cts.Token));

            return Task.CompletedTask;
        }

        public Task Stop()
        {
            if (!_isRunning)
            {
                return Task.CompletedTask;
            }

            _isRunning = false;
            // Cancellation interrupts only the delay between rounds. A sync already under way runs
            // to its end, then the next delay throws TaskCanceledException and the loop exits.
            _cts?.Cancel();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs the same guarded sync as the loop, so it does nothing unless Start has been called.
        /// </summary>
        public async Task ForceSyncAsync()
        {
            await TrySyncAsync();
        }

        public async Task<bool> IsAuthenticatedAsync()
        {
            // A missing entry reads as null and an empty one as "", and both count as not
            // authenticated.
            bool isAuthenticated = !string.IsNullOrEmpty(await SecureStorage.GetAsync("auth"));
            return isAuthenticated;
        }

        private async Task PollingLoopAsync(CancellationToken token)
        {       
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await TrySyncAsync();
                }
                catch (Exception ex)
                {
                    await _slackLogger.LogAsync("[PollingService] Error in loop: " + ex.Message);
                }

                try
                {
                    // The 2000 ms wait starts after a round finishes, so rounds are spaced by the
                    // sync time plus two seconds.
                    await Task.Delay(2000, token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }

        private async Task TrySyncAsync()
        {
            if (!_isRunning)
            {
                return;
            }

            await _syncLock.WaitAsync();
            try
            {
                if (AppStateTracker.Instance.IsAccessible == false || await IsAuthenticatedAsync() == false)
                {
                    return;
                }

                _notificationEventServiceSync.Notify("events_groupchats_page_sync", "start", 30);
                _notificationEventServiceSync.Notify("events_chats_page_sync", "start", 30);
                _notificationEventService.Notify("events", "Synchronizing chats...", 30);

                await Task.Delay(500);
                // The three hub syncs start together. If any throws, WhenAll rethrows, the catch
                // below logs it, and OnStartSyncEnded is not called for that round.
                var tasks = new[]
                    {
                        _centralHub.PrivateChats.SyncChatsWithMessages(),
                        _centralHub.GroupChats.SyncChatsWithMessages(),
                        _centralHub.GroupChats.SyncInvites()
                    };

                await Task.WhenAll(tasks).ConfigureAwait(false);

                if (!AppStateTracker.Instance.OnStartSyncEnd)
                {
                    await AppStateTracker.Instance.OnStartSyncEnded().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("[PollingService] Sync error: " + ex.Message);
            }
            finally
            {
                _syncLock.Release();
            }
        }

        /// <summary>
        /// Runs the three syncs one after another under the same lock. It skips the accessibility
        /// and auth checks, the notifications and the 500 ms pause that TrySyncAsync performs.
        /// </summary>
        public async Task SyncChats()
        {
            if (!_isRunning)
            {
                return;
            }

            await _syncLock.WaitAsync();
            try
            {
                await _centralHub.PrivateChats.SyncChatsWithMessages().ConfigureAwait(false);
                await _centralHub.GroupChats.SyncChatsWithMessages().ConfigureAwait(false);
                await _centralHub.GroupChats.SyncInvites().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("[PollingService] SyncChats error: " + ex.Message);
            }
            finally
            {
                _syncLock.Release();
            }
        }
    }
}
