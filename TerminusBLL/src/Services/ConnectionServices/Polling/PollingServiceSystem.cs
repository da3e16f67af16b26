/*
 * Fetches system news messages through ISystemNewsMessagesService as soon as Start is called, then
 * every five minutes until Stop. Start, Stop and the loop follow the same flag-and-token pattern
 * as the chat poller. Overlapping fetches are dropped instead of queued.
 */
using Terminus.BLL.Interfaces;

namespace Terminus.BLL.Services.ConnectionServices.Polling
{
    public class PollingServiceSystem : IPollingServiceSystem
    {
        private CancellationTokenSource? _cts = null;
        private bool _isRunning = false;

        private Task? _pollingLoopTask;
        private const int IntervalMs = 300000; // 5 minutes

        private readonly ISlackLogger _slackLogger;
        private readonly ISystemNewsMessagesService _systemNewsMessagesService;

        private readonly SemaphoreSlim _syncLock = new(1, 1);

        public PollingServiceSystem (
            ISlackLogger slackLogger,
            ISystemNewsMessagesService systemNewsMessagesService)
        {
            _slackLogger = slackLogger;
            _systemNewsMessagesService = systemNewsMessagesService;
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
            // The loop task is kept in _pollingLoopTask; errors inside it are caught and logged by
            // the loop itself.
            _pollingLoopTask = Task.Run(() => PollingLoopAsync(_cts.Token));

            return Task.CompletedTask;
        }

        public Task Stop()
        {
            if (!_isRunning)
            {
                return Task.CompletedTask;
            }

            _isRunning = false;
            _cts?.Cancel();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns without fetching when the poller is stopped; TrySyncAsync repeats the same
        /// check.
        /// </summary>
        public async Task ForceSyncAsync()
        {
            if (!_isRunning)
            {
                return;
            }

            await TrySyncAsync();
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
                    await _slackLogger.LogAsync("[PollingServiceSystem] Loop error: " + ex.Message);
                }

                try
                {
                    // The five-minute wait counts from the end of each fetch; Stop cancels it at
                    // once rather than waiting it out.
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
            if (!_isRunning)
            {
                return;
            }

            // Wait(0) takes the slot only if it is free. A ForceSyncAsync call that arrives during
            // a loop fetch therefore returns immediately without fetching a second time.
            if (!_syncLock.Wait(0))
            {
                return;
            }

            try
            {
                await _systemNewsMessagesService.FetchMessagesAsync();
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("[PollingServiceSystem] Sync error: " + ex.Message);
            }
            finally
            {
                _syncLock.Release();
            }
        }
    }
}
