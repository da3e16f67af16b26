/*
 * Supplies a SignalR reconnect policy that never returns null, so reconnect attempts never stop,
 * whatever the attempt count.
 */
using Microsoft.AspNetCore.SignalR.Client;

namespace Terminus.BLL.Services.ConnectionServices.Central.Policy
{
    public class InfiniteRetryPolicy : IRetryPolicy
    {
        public TimeSpan? NextRetryDelay(RetryContext retryContext)
        {
            // Retry every 5 seconds forever.
            return TimeSpan.FromSeconds(5);
        }
    }
}
