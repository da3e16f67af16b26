/*
 * Declares a poller that can start, stop, force a sync and sync chats, and that reports whether it
 * is running.
 */
namespace Terminus.BLL.Interfaces;

public interface IPollingService
{
   Task Start();
   Task Stop();

   Task ForceSyncAsync();

   bool IsRunning { get; }

   Task SyncChats();
}
