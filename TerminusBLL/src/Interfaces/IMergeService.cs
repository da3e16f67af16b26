
/*
 * Declares starting and stopping merge tasks, with two start variants.
 */
namespace Terminus.BLL.Interfaces
{
    public interface IMergeService
    {
        Task StartTasks();
        public Task StopTasks();
        Task StartTasksAsync();
    }
}
