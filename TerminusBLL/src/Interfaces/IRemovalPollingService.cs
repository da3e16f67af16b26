/*
 * Declares a removal poller that can start, stop, force a sync and sync removals, and that reports
 * whether it is running.
 */
namespace Terminus.BLL.Interfaces;

public interface IRemovalPollingService
{
   Task Start();
   Task Stop();

   Task ForceSyncAsync();

   bool IsRunning { get; }

   Task SyncRemoval();
}
