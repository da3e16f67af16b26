// Stands in for the messenger's backend, which cannot be had: the SignalR hub ("central hub")
// with the methods the client invokes, and the relay that pushes the events it listens for to
// the other side's connections.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using Teldevik.Infrastructure;
using Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;
using Terminus.DAL.Models.DataBaseModels.Enums;
using Terminus.DAL.Models.DataBaseModels.RemovalEvent;
using Terminus.DAL.Models.LocalModels.Encryption;
using Terminus.DAL.Models.App.Calls;

namespace TerminusServer;

/// <summary>
/// The hub. The connection opens with or without a token; every method checks the token the
/// client passes as an argument, so a stale session hears "User not found" from AddUserV2, which
/// sends the client back to the login page.
/// </summary>
public sealed class CentralHub(Store store, Relay relay) : Hub
{
    public async Task<TeldevikResult> AddUserV2(string jwt, string deviceId, string fcmPlatform, string? fcmToken,
        string deviceName, string? voipToken, string devicePlatform, string? apnsToken)
    {
        if (store.Resolve(jwt) is not { } caller)
            return new TeldevikResult("User not found");

        store.UpdateDevice(caller, deviceName, devicePlatform, fcmToken, voipToken);
        relay.Register(Context.ConnectionId, caller);
        foreach (var chatId in store.GroupChatIds(caller.UserId))
            await Groups.AddToGroupAsync(Context.ConnectionId, Relay.Group(chatId));
        return new TeldevikResult();
    }

    public async Task JoinGroup(Guid chatId)
    {
        var caller = relay.Of(Context.ConnectionId) ?? throw new HubException("Call AddUserV2 first");
        if (!store.GroupChatIds(caller.UserId).Contains(chatId))
            throw new HubException("Chat not found");
        await Groups.AddToGroupAsync(Context.ConnectionId, Relay.Group(chatId));
    }

    public Task<TeldevikResult<PrivateMessageDTO>> SendMessage(PrivateMessageDTO message, string jwt) =>
        Run(jwt, async c => (await store.SendPrivate(c, [message], false))[0]);

    public Task<TeldevikResult<List<PrivateMessageDTO>>> SendMessages(List<PrivateMessageDTO> messages, string jwt) =>
        Run(jwt, c => store.SendPrivate(c, messages, true));

    public Task<TeldevikResult<GroupChatMessageDTO>> SendGroupMessage(GroupChatMessageDTO message, string jwt) =>
        Run(jwt, async c => (await store.SendGroup(c, [message], false))[0]);

    public Task<TeldevikResult<List<GroupChatMessageDTO>>> SendGroupMessages(List<GroupChatMessageDTO> messages, string jwt) =>
        Run(jwt, c => store.SendGroup(c, messages, true));

    public Task<TeldevikResult<RemovalEvent>> DeletePrivateChatMessage(RemovalEvent e, string jwt) =>
        Run(jwt, c => store.Remove(c, RemovalEventType.OnPrivateMessageDeleted, e));

    public Task<TeldevikResult<RemovalEvent>> DeletePrivateChat(RemovalEvent e, string jwt) =>
        Run(jwt, c => store.Remove(c, RemovalEventType.OnPrivateChatDeleted, e));

    public Task<TeldevikResult<RemovalEvent>> DeletePrivateChatMessages(RemovalEvent e, string jwt) =>
        Run(jwt, c => store.Remove(c, RemovalEventType.OnPrivateChatMessagesDeleted, e));

    public Task<TeldevikResult<RemovalEvent>> DeleteGroupChatMessage(RemovalEvent e, string jwt) =>
        Run(jwt, c => store.Remove(c, RemovalEventType.OnGroupChatMessageDeleted, e));

    public Task<TeldevikResult<RemovalEvent>> DeleteGroupChat(RemovalEvent e, string jwt) =>
        Run(jwt, c => store.Remove(c, RemovalEventType.OnGroupChatDeleted, e));

    public Task<TeldevikResult<RemovalEvent>> DeleteGroupChatMessages(RemovalEvent e, string jwt) =>
        Run(jwt, c => store.Remove(c, RemovalEventType.OnGroupChatMessagesDeleted, e));

    public Task<TeldevikResult<Guid>> CallFriendAsync(string targetUsername, string jwt, string callerCallId, E2eeSessionKey session) =>
        Run(jwt, c => store.CreateCall(c, targetUsername, callerCallId, session));

    public Task<TeldevikResult<Guid>> AcceptVideoCall(string callerUsername, string jwt, string calleeCallId, Guid callId, E2eeSessionKey session, string uniqueDeviceId) =>
        Run(jwt, c => store.AcceptCall(c, callId, calleeCallId, uniqueDeviceId));

    public Task<TeldevikResult<PrivateCall>> RejectVideoCall(string callerUsername, string jwt, Guid callId, string uniqueDeviceId) =>
        Run(jwt, c => store.ChangeCall(c, callId, InviteStatus.Rejected, true, uniqueDeviceId));

    public Task<TeldevikResult<PrivateCall>> CancelCallAsync(string calleeUsername, string jwt, Guid callId, string uniqueDeviceId) =>
        Run(jwt, c => store.ChangeCall(c, callId, InviteStatus.Canceled, false, uniqueDeviceId));

    public Task<TeldevikResult<PrivateCall>> EndCallAsync(string otherUsername, string jwt, Guid callId) =>
        Run(jwt, c => store.ChangeCall(c, callId, InviteStatus.Ended, true, null));

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        relay.Unregister(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    private async Task<TeldevikResult<T>> Run<T>(string jwt, Func<Caller, Task<T>> job)
    {
        if (store.Resolve(jwt) is not { } caller)
            return new TeldevikResult<T>("User not found");
        try
        {
            return new TeldevikResult<T>(await job(caller));
        }
        catch (Fault fault)
        {
            return new TeldevikResult<T>(fault.Message);
        }
    }
}

/// <summary>An event for the client: to a user's connections (one device of them, or all but one), or to a chat's group.</summary>
public sealed record Push(string Event, object Payload, Guid? User, Guid? Chat, string? Device, Caller? Except)
{
    public static Push Of<T>(string evt, T data, Guid? user = null, Guid? chat = null, string? device = null, Caller? except = null) =>
        new(evt, new TeldevikResult<T>(data), user, chat, device, except);
}

/// <summary>Which connection belongs to which user and device, and the delivery of pushes.</summary>
public sealed class Relay(IHubContext<CentralHub> hub)
{
    private readonly ConcurrentDictionary<string, Caller> _connections = new();

    public static string Group(Guid chatId) => "g:" + chatId;

    public void Register(string connectionId, Caller caller) => _connections[connectionId] = caller;

    public void Unregister(string connectionId) => _connections.TryRemove(connectionId, out _);

    public Caller? Of(string connectionId) => _connections.GetValueOrDefault(connectionId);

    private List<string> Connections(Guid user, string? device = null) =>
        _connections.Where(c => c.Value.UserId == user && (device == null || c.Value.DeviceId == device)).Select(c => c.Key).ToList();

    public async Task JoinChat(Guid user, Guid chatId)
    {
        foreach (var connectionId in Connections(user))
            await hub.Groups.AddToGroupAsync(connectionId, Group(chatId));
    }

    public async Task Send(IEnumerable<Push> pushes)
    {
        foreach (var push in pushes)
        {
            var except = push.Except == null ? [] : Connections(push.Except.UserId, push.Except.DeviceId);
            var to = push.Chat is Guid chatId
                ? hub.Clients.GroupExcept(Group(chatId), except)
                : hub.Clients.Clients(Connections(push.User!.Value, push.Device).Except(except).ToList());
            await to.SendAsync(push.Event, push.Payload);
        }
    }
}
