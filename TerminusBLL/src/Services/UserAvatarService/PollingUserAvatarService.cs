/*
 * Refreshes other users' avatars every five minutes (300000 ms) on a background loop. Start
 * creates a new cancellation source and launches the loop, and Stop clears the running flag and
 * cancels the wait. ForceSyncAsync triggers an immediate refresh while running. A semaphore
 * checked with a zero timeout lets only one refresh run at a time; a refresh requested while
 * another is in progress is skipped, not queued.
 */
using System.Threading;
using Terminus.BLL.Interfaces;

namespace Terminus.BLL.Services.UserAvatarService
{
    public class PollingUserAvatarService : IPollingUserAvatarService
    {
        private readonly ISlackLogger _slackLogger;
        private readonly IUserAvatarService _userAvatarService;

        private CancellationTokenSource _cts;
        private bool _isRunning;
        private Task _pollingLoopTask;

        private const int IntervalMs = 300000;
        private readonly SemaphoreSlim _syncLock = new SemaphoreSlim(1, 1);

        public PollingUserAvatarService(ISlackLogger slackLogger, IUserAvatarService userAvatarService)
        {
            _slackLogger = slackLogger;
            _userAvatarService = userAvatarService;
        }

        public bool IsRunning => _isRunning;

        public Task Start()
        {
            // Calling Start again while running does nothing, and each new start gets a fresh
            // token source. The returned task completes at once because the loop runs in the
            // background.
            if (_isRunning) return Task.CompletedTask;
            _isRunning = true;
            _cts = new CancellationTokenSource();
            _pollingLoopTask = Task.Run(() => PollingLoopAsync(_cts.Token));
            return Task.CompletedTask;
        }

        public Task Stop()
        {
            // Clearing the flag first makes any refresh that hasn't started yet return early.
            // Cancelling only ends the delay, so an UpdateUsersAvatar call already in progress
            // runs to completion.
            if (!_isRunning) return Task.CompletedTask;
            _isRunning = false;
            _cts?.Cancel();
            return Task.CompletedTask;
        }

        public async Task ForceSyncAsync()
        {
            if (!_isRunning) return;
            await TrySyncAsync();
        }

        private async Task PollingLoopAsync(CancellationToken token)
        {
            // The first refresh runs immediately after Start; the wait comes after each refresh.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await TrySyncAsync();
                }
                catch (Exception ex)
                {
                    await _slackLogger.LogAsync("[PollingServiceSystem] Loop error: " + ex.Message);
                }
                try
                {
                    // Passing the token lets Stop end the five-minute wait at once; the resulting
                    // TaskCanceledException ends the loop.
                    await Task.Delay(IntervalMs, token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }

        private async Task TrySyncAsync()
        {
            if (!_isRunning) return;

            // Wait(0) returns false immediately if another refresh holds the lock, so for example
            // a ForceSyncAsync during a scheduled refresh returns without doing anything.
            if (!_syncLock.Wait(0)) return;

            try
            {
                await _userAvatarService.UpdateUsersAvatar();
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("[PollingServiceSystem] Sync error: " + ex.Message);
            }
            finally
            {
                // Only reached after a successful Wait(0), so each Release matches one acquire.
                _syncLock.Release();
            }
        }
    }
}
