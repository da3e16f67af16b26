/*
 * Contract for starting and stopping the background incoming-call polling.
 */
using System.Threading.Tasks;

namespace Terminus.BLL.Interfaces
{
    public interface IIncomingCallPollingService
    {
        Task StartPollingAsync();
        Task StopPollingAsync();
    }
}
