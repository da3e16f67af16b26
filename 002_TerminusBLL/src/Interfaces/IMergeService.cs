using Terminus.BLL.SignalR;
using Terminus.DAL.Context;
using Terminus.DAL.Models.LocalModels.SignalR;

namespace Terminus.BLL.Interfaces
{
    public interface IMergeService
    {
        Task StartTasks();
        public Task StopTasks();
        Task StartTasksAsync();
    }
}
