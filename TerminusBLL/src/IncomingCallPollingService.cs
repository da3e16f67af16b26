/*
 * Polls for incoming calls in the background while the central hub connection is down.
 * StartPollingAsync sets the running flag, creates a cancellation source and starts
 * PollingLoopAsync on the thread pool. The loop calls TryPollAsync, then waits five seconds, and
 * repeats until StopPollingAsync cancels it. TryPollAsync goes on only if the app is accessible,
 * secure storage holds a non-empty "auth" value and the hub client is not connected; it then posts
 * a notification and calls FindActiveCalls. A one-slot semaphore keeps ForcePollAsync and the loop
 * from polling at the same time, and poll errors are only written to the console.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using Terminus.BLL.Interfaces;
using Terminus.Settings.Settings;
using Timer = System.Timers.Timer;

public class IncomingCallPollingService : IIncomingCallPollingService
{
    private readonly ICentralHubClient _centralHubClient;
    private readonly INotificationEventService _notificationEventService;

    private CancellationTokenSource? _cts;
    private bool _isRunning;
    private readonly SemaphoreSlim _syncLock = new SemaphoreSlim(1, 1);

    public IncomingCallPollingService(
        ICentralHubClient centralHubClient,
        INotificationEventService notificationEventService)
    {
        _centralHubClient = centralHubClient;
        _notificationEventService = notificationEventService;
    }

    public bool IsRunning => _isRunning;

    public Task StartPollingAsync()
    {
        if (_isRunning) return Task.CompletedTask;

        _isRunning = true;
        _cts = new CancellationTokenSource();

        // The loop's task is not stored; PollingLoopAsync catches its own errors, and only the
        // token reaches it afterwards.
        _ = Task.Run(() => PollingLoopAsync(_cts.Token));

        return Task.CompletedTask;
    }

    public Task StopPollingAsync()
    {
        if (!_isRunning) return Task.CompletedTask;

        _isRunning = false;
        // Cancelling wakes the loop's Task.Delay, which ends the loop; a poll already past its
        // _isRunning check still runs to completion.
        _cts?.Cancel();
        return Task.CompletedTask;
    }

    public async Task ForcePollAsync()
    {
        await TryPollAsync();
    }

    public async Task<bool> IsAuthenticatedAsync()
    {
        var auth = await SecureStorage.GetAsync("auth");
        return !string.IsNullOrEmpty(auth);
    }

    private async Task PollingLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await TryPollAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[IncomingCallPollingService] Loop error: {ex.Message}");
            }

            try
            {
                await Task.Delay(5000, token);
            }
            catch (TaskCanceledException)
            {
                break;
            }
        }
    }

    private async Task TryPollAsync()
    {
        // Checked before taking the lock, so ForcePollAsync does nothing while polling is stopped.
        if (!_isRunning) return;
        await _syncLock.WaitAsync();

        try
        {
            // 1. Validation checks
            if (!AppStateTracker.Instance.IsAccessible) return;
            if (!await IsAuthenticatedAsync()) return;

            // 2. While the hub connection is open, no polling is needed.
            if (_centralHubClient.IsConnected)
            {
                return;
            }

            // If we are here, the connection is Disconnected.
            _notificationEventService.Notify("events", "Searching for active calls...", 30);

            // Perform the lookup
            await _centralHubClient.Calls.FindActiveCalls().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[IncomingCallPollingService] Polling error: {ex.Message}");
        }
        finally
        {
            _syncLock.Release();
        }
    }
}
