/*
 * Declares starting and stopping network monitoring as asynchronous operations.
 */
namespace Terminus.BLL.Interfaces;

public interface INetworkMonitor
{
    Task StartMonitoring();

    Task StopMonitoring();
}
