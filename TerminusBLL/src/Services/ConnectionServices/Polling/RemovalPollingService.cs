/*
 * While started, calls the central hub's Removal.SyncRemovalEvents on a background loop every two
 * seconds. It uses the same flag, token and one-slot semaphore pattern as the chat poller. A round
 * is skipped when AppStateTracker reports the app not accessible or when no non-empty "auth" value
 * is stored. SyncRemoval runs the same hub call on demand, and the shared lock keeps it from
 * overlapping a loop round.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using Terminus.BLL.Interfaces;
using Microsoft.Maui.Storage;
using Terminus.Settings.Settings;
using Teldevik.Infrastructure;

namespace Terminus.BLL.Services.ConnectionServices.Polling
{
    public class RemovalPollingService : IRemovalPollingService
    {
        private CancellationTokenSource? _cts = null;
        private bool _isRunning = false;

        private readonly ICentralHubClient _centralHub;
        private readonly INotificationEventService _notificationEventService;
        private readonly INotificationEventServiceSync _notificationEventServiceSync;
        private readonly ISlackLogger _slackLogger;

        /// <summary>
        /// Shared by TrySyncAsync and SyncRemoval; WaitAsync queues a second caller until the first
        /// releases.
        /// </summary>
        private readonly SemaphoreSlim _syncLock = new (1, 1);

        public RemovalPollingService(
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
            if (_isRunning)
            {
                return Task.CompletedTask;
            }

            _isRunning = true;
            _cts = new CancellationTokenSource();

            // Not awaited: Start returns immediately, and the loop logs its own errors.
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
            // Cancel ends the loop at its next delay; a round already in progress finishes first.
            _cts?.Cancel();

            return Task.CompletedTask;
        }

        public async Task ForceSyncAsync()
        {
            await TrySyncAsync();
        }

        public async Task<bool> IsAuthenticatedAsync()
        {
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
                    await _slackLogger.LogAsync("[RemovalPollingService] Error in loop: " + ex.Message);
                }

                try
                {
                    // Two seconds pass between the end of one round and the start of the next.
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
                // Checked after the lock is taken, so a waiting caller sees the state as it is
                // when its turn comes.
                if (AppStateTracker.Instance.IsAccessible == false || await IsAuthenticatedAsync() == false)
                {
                    return;
                }

                await Task.Delay(500);

                // A one-element array awaited through WhenAll. The TeldevikResult the task returns
                // is not inspected, so only thrown exceptions reach the log.
                var tasks = new Task<TeldevikResult>[]
                    {
                        _centralHub.Removal.SyncRemovalEvents(),
                    };

                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("[RemovalPollingService] Sync error: " + ex.Message);
            }
            finally
            {
                _syncLock.Release();
            }
        }

        /// <summary>
        /// On-demand variant: it takes the same lock but skips the accessibility and auth checks
        /// and the 500 ms pause.
        /// </summary>
        public async Task SyncRemoval()
        {
            if (!_isRunning)
            {
                return;
            }

            await _syncLock.WaitAsync();
            try
            {
                await _centralHub.Removal.SyncRemovalEvents().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("[RemovalPollingService] Sync error: " + ex.Message);
            }
            finally
            {
                _syncLock.Release();
            }
        }
    }
}
