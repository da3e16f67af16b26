/*
 * Checks every five seconds whether the configured server URL answers and reports the outcome to
 * AppStateTracker: a success status code marks access as available, while a non-success status or
 * any exception marks it unavailable.
 */
using Terminus.Settings.Settings;

namespace Terminus.BLL.Services.SupportServices
{
    public class PingService
    {
        private Timer? _timer;
        private const int IntervalMs = 5000; // 5 секунд
        private readonly HttpClient _httpClient = new();

        public void Start()
        {
            // A due time of 0 runs the first check at once. The async callback isn't awaited by
            // the timer, so a check slower than the interval can overlap the next one.
            _timer = new Timer(async _ => await CheckSite(), null, 0, IntervalMs);
        }

        public void Stop()
        {
            _timer?.Dispose();
        }

        private async Task CheckSite()
        {
            try
            {
                using var response = await _httpClient.GetAsync(GlobalSettings.Instance.SERVER_URL);
                await AppStateTracker.Instance.ChangeAccess(response.IsSuccessStatusCode);
            }
            catch
            {
                await AppStateTracker.Instance.ChangeAccess(false);
            }
        }
    }
}
