/*
 * Declares an avatar poller that can start, stop and force a sync, and that reports whether it is
 * running.
 */
namespace Terminus.BLL.Interfaces;

public interface IPollingUserAvatarService
{
   Task Start();
   Task Stop();

   Task ForceSyncAsync();

   bool IsRunning { get; }
}
