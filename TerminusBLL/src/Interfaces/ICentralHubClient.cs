/*
 * Declares one SignalR hub client that exposes the raw HubConnection together with the calls,
 * private chat, group chat, removal and multi-device API objects. Connection lifetime is
 * controlled through the start, stop, initialize and background-teardown methods.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Terminus.BLL.Services;
using Terminus.BLL.Services.CallsHubService;
using Terminus.BLL.Services.ChatsHubService;
using Terminus.BLL.Services.ConnectionServices.API;
using Terminus.BLL.Services.GroupChatsHubService;

namespace Terminus.BLL.Interfaces
{
    /// <summary>
    /// Extends IAsyncDisposable, so an owner releases it with DisposeAsync or await using.
    /// </summary>
    public interface ICentralHubClient : IAsyncDisposable
    {
        HubConnection Connection { get; }

        CallsApi Calls { get; }
        PrivateChatsApi PrivateChats { get; }
        GroupChatsApi GroupChats { get; }
        RemovalAPI Removal { get; }
        MultiDeviceApi MultiDevice { get; }

        bool IsConnected { get; }

        Task ProceedConnection();
        Task StartAsync();
        Task StopAsync();
        Task InitializeAsync(bool background = false);
        Task DestroyBackgroundConnection();
        Task AddUser();
        Task ClosedManuallyAsync(bool closed);
    }
}
