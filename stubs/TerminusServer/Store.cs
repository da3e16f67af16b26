// Stands in for the messenger's backend, which cannot be had: the state it keeps, all of it in
// memory, and the work each call does on it. Keys, ciphertext and files are kept as the clients
// send them; nothing is ever decrypted here.
using System.Security.Cryptography;
using System.Text.Json;
using Teldevik.Infrastructure;
using Terminus.DAL.Models.Abstractions;
using Terminus.DAL.Models.App.Calls;
using Terminus.DAL.Models.App.Enums;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;
using Terminus.DAL.Models.DataBaseModels.Enums;
using Terminus.DAL.Models.DataBaseModels.RemovalEvent;
using Terminus.DAL.Models.DataBaseModels.Subscriptions;
using Terminus.DAL.Models.DataBaseModels.User;
using Terminus.DAL.Models.LocalModels.Authentication;
using Terminus.DAL.Models.LocalModels.Calls;
using Terminus.DAL.Models.LocalModels.Chats.GroupChats;
using Terminus.DAL.Models.LocalModels.Chats.PrivateChat;
using Terminus.DAL.Models.LocalModels.Devices;
using Terminus.DAL.Models.LocalModels.Encryption;
using Terminus.DAL.Models.LocalModels.RemovalEvent;
using Terminus.DAL.Models.LocalModels.Subscriptions;
using Terminus.DAL.Models.LocalModels.User;

namespace TerminusServer;

/// <summary>A refused request: its HTTP status, and the error the hub hands back instead.</summary>
public sealed class Fault(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

/// <summary>Who calls: the user and the device a token is bound to.</summary>
public sealed record Caller(Guid UserId, string DeviceId);

public sealed class Account
{
    public required UserModel User { get; init; }
    /// <summary>What others see of the user: no private key, avatar or subscription.</summary>
    public required UserModel Public { get; init; }
    public required byte[] Salt { get; init; }
    public required byte[] Hash { get; set; }
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
    public List<UserDevice> Devices { get; } = [];
}

public sealed class Store(Relay relay)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly object _gate = new();
    private readonly Dictionary<Guid, Account> _users = [];
    private readonly Dictionary<string, Caller> _tokens = [];
    private readonly Dictionary<Guid, PrivateChat> _chats = [];
    private readonly Dictionary<Guid, GroupChat> _groups = [];
    private readonly Dictionary<string, byte[]> _files = [];
    private readonly List<RemovalEvent> _removals = [];
    private readonly Dictionary<Guid, PrivateCall> _calls = [];
    private long _version;

    // Replies and pushes are copies taken under the lock, so no list changes while it is written.
    private static T Copy<T>(object value) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, value.GetType(), Json), Json)!;

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);

    private Account? ByName(string? userName) =>
        _users.Values.FirstOrDefault(a => string.Equals(a.User.UserName, userName, StringComparison.OrdinalIgnoreCase));

    #region Accounts and devices

    public AuthData Register(RegisterModel model)
    {
        if (string.IsNullOrWhiteSpace(model.UserName) || string.IsNullOrEmpty(model.Password))
            throw new Fault(400, "User name and password are required");
        lock (_gate)
        {
            if (ByName(model.UserName) != null)
                throw new Fault(409, "User name is taken");
            var id = Guid.NewGuid();
            var fullName = string.IsNullOrWhiteSpace(model.FullName) ? model.UserName : model.FullName;
            var salt = RandomNumberGenerator.GetBytes(16);
            var account = new Account
            {
                // Subscriptions are billing, which is not rebuilt: every account is unpaid, and
                // nothing on this server can make one paid.
                User = new UserModel
                {
                    Id = id, UserName = model.UserName, FullName = fullName, PublicKey = model.PublicKey, PrivateKey = model.PrivateKey,
                    Subscription = new Subscription
                    {
                        Id = Guid.NewGuid(), UserId = id, SubStatus = SubStatus.Inactive, DeviceId = model.DeviceId,
                        SubscribedOn = DateTime.UtcNow, SubscribedUntil = DateTime.UtcNow, Created = DateTime.UtcNow
                    }
                },
                Public = new UserModel { Id = id, UserName = model.UserName, FullName = fullName, PublicKey = model.PublicKey },
                Salt = salt,
                Hash = Hash(model.Password, salt)
            };
            _users[id] = account;
            return SignIn(account, model.DeviceId, model.DeviceName, model.DevicePlatform, model.FCMToken, model.VoIPToken);
        }
    }

    public AuthData Login(LoginModel model)
    {
        lock (_gate)
        {
            var account = ByName(model.Username);
            if (account == null || !CryptographicOperations.FixedTimeEquals(account.Hash, Hash(model.Password ?? "", account.Salt)))
                throw new Fault(401, "UserName or Password is incorrect");
            return SignIn(account, model.DeviceId, model.DeviceName, model.DevicePlatform, model.FCMToken, model.VoIPToken);
        }
    }

    private AuthData SignIn(Account account, string? deviceId, string? name, string? platform, string? fcmToken, string? voipToken)
    {
        var device = SaveDevice(account, deviceId ?? Guid.NewGuid().ToString(), name, platform, fcmToken, voipToken);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        _tokens[token] = new Caller(account.User.Id, device.DeviceId);
        return new AuthData { User = Copy<UserModel>(account.User), Token = token };
    }

    private static UserDevice SaveDevice(Account account, string deviceId, string? name, string? platform, string? fcmToken, string? voipToken)
    {
        var device = account.Devices.FirstOrDefault(d => d.DeviceId == deviceId);
        if (device == null)
            account.Devices.Add(device = new UserDevice { DeviceId = deviceId, UniqueId = Guid.NewGuid().ToString() });
        device.DeviceName = name ?? device.DeviceName;
        if (Enum.TryParse<DevicePlatforms>(platform, true, out var parsed))
            device.DevicePlatform = parsed;
        device.FCMToken = fcmToken;
        device.VoIPToken = voipToken;
        device.LastLogin = DateTime.UtcNow;
        return device;
    }

    public Caller? Resolve(string? token)
    {
        lock (_gate)
            return token != null && _tokens.TryGetValue(token, out var caller) ? caller : null;
    }

    public void UpdateDevice(Caller caller, string? name, string? platform, string? fcmToken, string? voipToken)
    {
        lock (_gate)
            SaveDevice(_users[caller.UserId], caller.DeviceId, name, platform, fcmToken, voipToken);
    }

    public TeldevikResult Logout(string token)
    {
        lock (_gate)
            _tokens.Remove(token);
        return new TeldevikResult();
    }

    public UserDTO GetUserData(Caller caller)
    {
        lock (_gate)
            return UserData(_users[caller.UserId]);
    }

    /// <summary>Moves the (unpaid) subscription to the asking device; its status stays as it is.</summary>
    public UserDTO MoveSubscription(Caller caller, UserDataDTO data)
    {
        lock (_gate)
        {
            var account = _users[caller.UserId];
            account.User.Subscription!.DeviceId = data.DeviceId ?? caller.DeviceId;
            account.User.Subscription.Updated = DateTime.UtcNow;
            return UserData(account);
        }
    }

    private static UserDTO UserData(Account account) => new(account.User)
    {
        Role = account.User.Role,
        CreatedAt = account.CreatedAt,
        Subscription = new SubscriptionDTO(account.User.Subscription)
    };

    public UserModel? FindUser(string? userName)
    {
        lock (_gate)
            return ByName(userName) is { } account ? Copy<UserModel>(account.Public) : null;
    }

    public List<UserProfileFullDTO> Avatars(List<UserIdOnlyDTO> ids)
    {
        lock (_gate)
            return ids.Where(i => _users.ContainsKey(i.Id)).Select(i => Profile(_users[i.Id])).ToList();
    }

    public UserProfileFullDTO UpdateProfile(Caller caller, UserProfileDTO profile)
    {
        lock (_gate)
        {
            var account = _users[caller.UserId];
            if (!string.IsNullOrWhiteSpace(profile.FullName))
                account.User.FullName = account.Public.FullName = profile.FullName;
            if (!string.IsNullOrEmpty(profile.AvatarBase64))
                account.User.Avatar = new UserAvatar { Id = account.User.Avatar?.Id ?? Guid.NewGuid(), UserId = caller.UserId, Base64Image = profile.AvatarBase64 };
            return Profile(account);
        }
    }

    private static UserProfileFullDTO Profile(Account account) => new()
    {
        UserId = account.User.Id,
        FullName = account.User.FullName,
        AvatarBase64 = account.User.Avatar?.Base64Image,
        UploadedAt = account.User.Avatar?.UploadedAt
    };

    public List<UserDevice> Devices(Caller caller)
    {
        lock (_gate)
            return Copy<List<UserDevice>>(_users[caller.UserId].Devices);
    }

    /// <summary>Forgets one of the caller's devices and every token bound to it.</summary>
    public UserDeletedDeviceDTO DeleteDevice(Caller caller, UserDeletedDeviceDTO model)
    {
        lock (_gate)
        {
            var devices = _users[caller.UserId].Devices;
            var device = devices.FirstOrDefault(d => d.UniqueId == model.UniqueId) ?? throw new Fault(404, "Device not found");
            devices.Remove(device);
            foreach (var token in _tokens.Where(t => t.Value == new Caller(caller.UserId, device.DeviceId)).Select(t => t.Key).ToList())
                _tokens.Remove(token);
            return model;
        }
    }

    private string? UniqueIdOf(Guid? user, string? deviceId) =>
        user is Guid id && _users.TryGetValue(id, out var account) ? account.Devices.FirstOrDefault(d => d.DeviceId == deviceId)?.UniqueId : null;

    /// <summary>The device that holds the caller's side of a private chat (its key lives there alone).</summary>
    public List<PrivateChatVariation> Variations(Caller caller, ChatVariationsRequest request)
    {
        lock (_gate)
        {
            var chat = Private(caller, request.ChatId);
            return
            [
                new PrivateChatVariation
                {
                    Id = chat.Id,
                    RealInitiatorId = chat.RealInitiatorId,
                    RealInitiator = Copy<UserModel>(chat.Initiator!),
                    RealRecipientId = chat.RealRecipientId,
                    RealRecipient = Copy<UserModel>(chat.Recipient!),
                    InitiatorInteractionDeviceId = chat.InitiatorInteractionDeviceId,
                    InitiatorInteractionUniqueId = UniqueIdOf(chat.RealInitiatorId, chat.InitiatorInteractionDeviceId),
                    RecipientInteractionDeviceId = chat.RecipientInteractionDeviceId,
                    RecipientInteractionUniqueId = UniqueIdOf(chat.RealRecipientId, chat.RecipientInteractionDeviceId)
                }
            ];
        }
    }

    #endregion

    #region Private chats

    private static bool IsIn(PrivateChat chat, Guid user) => chat.RealInitiatorId == user || chat.RealRecipientId == user;

    private static Guid Other(PrivateChat chat, Guid user) => (chat.RealInitiatorId == user ? chat.RealRecipientId : chat.RealInitiatorId)!.Value;

    private static string? DeviceOf(PrivateChat chat, Guid user) =>
        chat.RealInitiatorId == user ? chat.InitiatorInteractionDeviceId : chat.RecipientInteractionDeviceId;

    private PrivateChat Private(Caller caller, Guid? chatId) =>
        chatId is Guid id && _chats.TryGetValue(id, out var chat) && chat.DeletedAt == null && IsIn(chat, caller.UserId)
            ? chat
            : throw new Fault(404, "Chat not found");

    public async Task<PrivateChat> CreateChat(Caller caller, PrivateChat model)
    {
        var pushes = new List<Push>();
        PrivateChat reply;
        lock (_gate)
            reply = AddChat(caller, model, pushes);
        await relay.Send(pushes);
        return reply;
    }

    private PrivateChat AddChat(Caller caller, PrivateChat model, List<Push> pushes)
    {
        if (!_chats.ContainsKey(model.Id))
        {
            if (model.RealRecipientId is not Guid to || to == caller.UserId || !_users.ContainsKey(to))
                throw new Fault(404, "Recipient not found");
            var chat = new PrivateChat
            {
                Id = model.Id,
                RealInitiatorId = caller.UserId,
                Initiator = _users[caller.UserId].Public,
                RealRecipientId = to,
                Recipient = _users[to].Public,
                InitiatorPublicKey = model.InitiatorPublicKey,
                InitiatorInteractionDeviceId = model.InitiatorInteractionDeviceId ?? caller.DeviceId,
                ChatOwnerId = caller.UserId,
                CreatedAt = model.CreatedAt == default ? DateTime.UtcNow : model.CreatedAt,
                ChatStatus = model.ChatStatus == ChatStatus.None ? ChatStatus.Created : model.ChatStatus,
                StateStatus = StateStatus.Synced,
                Messages = []
            };
            _chats[chat.Id] = chat;
            pushes.Add(Push.Of("NewPrivateChatInvite", Copy<PrivateChat>(chat), user: to));
        }
        return Copy<PrivateChat>(Private(caller, model.Id));
    }

    public async Task<PrivateChat> AcceptChat(Caller caller, AcceptChat model)
    {
        var pushes = new List<Push>();
        PrivateChat reply;
        lock (_gate)
        {
            var chat = Private(caller, model.ChatId);
            if (chat.RealRecipientId != caller.UserId)
                throw new Fault(403, "Only the recipient accepts a chat");
            chat.RecipientPublicKey = model.RecipientPublicKey;
            chat.RecipientInteractionDeviceId = model.InteractionDeviceId ?? caller.DeviceId;
            chat.ChatStatus = ChatStatus.Accepted;
            chat.UpdatedAt = DateTime.UtcNow;
            reply = Copy<PrivateChat>(chat);
            pushes.Add(Push.Of("PrivateChatAccepted", Copy<PrivateChat>(chat), user: chat.RealInitiatorId, device: chat.InitiatorInteractionDeviceId));
        }
        await relay.Send(pushes);
        return reply;
    }

    public async Task<PrivateChat> ChangeChatStatus(Caller caller, ChangeСhatStatus model)
    {
        var pushes = new List<Push>();
        PrivateChat reply;
        lock (_gate)
        {
            var chat = Private(caller, model.ChatId);
            chat.ChatStatus = model.ChatStatus ?? chat.ChatStatus;
            chat.UpdatedAt = DateTime.UtcNow;
            reply = Copy<PrivateChat>(chat);
            var other = Other(chat, caller.UserId);
            pushes.Add(Push.Of("PrivateChatStatusChanged", Copy<PrivateChat>(chat), user: other, device: DeviceOf(chat, other)));
        }
        await relay.Send(pushes);
        return reply;
    }

    /// <summary>
    /// Takes the chats and messages the caller made while offline, then answers the state of all
    /// the caller's chats.
    /// </summary>
    public async Task<List<ChatsKeys>> PrivateStatuses(Caller caller, List<PrivateChatDTO> local)
    {
        var pushes = new List<Push>();
        List<ChatsKeys> reply;
        lock (_gate)
        {
            foreach (var dto in local ?? [])
            {
                if (!_chats.ContainsKey(dto.Id) && dto.RealInitiatorId == caller.UserId)
                    AddChat(caller, Copy<PrivateChat>(dto), pushes);
                if (_chats.TryGetValue(dto.Id, out var chat) && chat.DeletedAt == null && IsIn(chat, caller.UserId))
                    PushPrivate(caller, chat, AddMessages(caller, chat, dto.Messages ?? []), true, pushes);
            }
            reply = _chats.Values.Where(c => c.DeletedAt == null && IsIn(c, caller.UserId)).Select(c => new ChatsKeys
            {
                ChatId = c.Id,
                ChatStatus = c.ChatStatus,
                ParticipantPublicKey = c.RealInitiatorId == caller.UserId ? c.RecipientPublicKey : c.InitiatorPublicKey,
                LastMessageId = c.LastMessage?.Id,
                LastMessageTimestamp = c.LastMessage?.SentAt
            }).ToList();
        }
        await relay.Send(pushes);
        return reply;
    }

    /// <summary>The chat with its messages; with <paramref name="after"/>, only those sent after that message.</summary>
    public PrivateChat FindPrivate(Caller caller, Guid chatId, Guid? after = null)
    {
        lock (_gate)
        {
            var chat = Copy<PrivateChat>(Private(caller, chatId));
            chat.Messages = chat.Messages!.OrderBy(m => m.SentAt).ToList();
            var index = chat.Messages.FindIndex(m => m.Id == after);
            chat.Messages = chat.Messages.Skip(index + 1).ToList();
            return chat;
        }
    }

    public async Task<List<PrivateMessageDTO>> SendPrivate(Caller caller, List<PrivateMessageDTO> messages, bool many)
    {
        var pushes = new List<Push>();
        List<PrivateMessageDTO> reply;
        lock (_gate)
        {
            foreach (var batch in messages.GroupBy(m => m.ChatId))
            {
                var chat = Private(caller, batch.Key);
                PushPrivate(caller, chat, AddMessages(caller, chat, batch), many, pushes);
            }
            reply = messages.Select(m => Copy<PrivateMessageDTO>(_chats[m.ChatId!.Value].Messages!.First(s => s.Id == m.Id))).ToList();
        }
        await relay.Send(pushes);
        return reply;
    }

    private List<PrivateMessage> AddMessages(Caller caller, PrivateChat chat, IEnumerable<PrivateMessageDTO> messages)
    {
        var added = new List<PrivateMessage>();
        foreach (var dto in messages.Where(d => chat.Messages!.All(m => m.Id != d.Id)))
        {
            var message = Copy<PrivateMessage>(dto);
            message.ChatId = chat.Id;
            message.RealSenderId = caller.UserId;
            message.Sender = _users[caller.UserId].Public;
            message.Message = string.Empty;
            message.StateStatus = StateStatus.Synced;
            if (message.Attachment != null)
            {
                message.Attachment.MessageId = message.Id;
                message.Attachment.Message = null;
                message.Attachment.LocalFilePath = null;
            }
            chat.Messages!.Add(message);
            added.Add(message);
        }
        chat.UpdatedAt = DateTime.UtcNow;
        return added;
    }

    private static void PushPrivate(Caller caller, PrivateChat chat, List<PrivateMessage> added, bool many, List<Push> pushes)
    {
        if (added.Count == 0)
            return;
        var to = Other(chat, caller.UserId);
        pushes.Add(many
            ? Push.Of("PrivateMessagesReceived", Copy<List<PrivateMessage>>(added), user: to, device: DeviceOf(chat, to))
            : Push.Of("PrivateMessageReceived", Copy<PrivateMessage>(added[0]), user: to, device: DeviceOf(chat, to)));
    }

    #endregion

    #region Group chats

    private static bool IsIn(GroupChat chat, Guid user) => chat.Participants!.Any(p => p.RealUserId == user);

    private GroupChat Group(Caller caller, Guid? chatId) =>
        chatId is Guid id && _groups.TryGetValue(id, out var chat) && chat.DeletedAt == null && IsIn(chat, caller.UserId)
            ? chat
            : throw new Fault(404, "Chat not found");

    private IEnumerable<GroupChatInvite> Invites => _groups.Values.SelectMany(g => g.Invites!);

    public List<Guid> GroupChatIds(Guid user)
    {
        lock (_gate)
            return _groups.Values.Where(g => g.DeletedAt == null && IsIn(g, user)).Select(g => g.Id).ToList();
    }

    public async Task<GroupChat> CreateGroup(Caller caller, GroupChat model)
    {
        GroupChat reply;
        lock (_gate)
            reply = AddGroup(caller, model);
        await relay.JoinChat(caller.UserId, reply.Id);
        return reply;
    }

    // The creator is the only member at first (an admin); others join through invites.
    private GroupChat AddGroup(Caller caller, GroupChat model)
    {
        if (!_groups.ContainsKey(model.Id))
        {
            var me = model.Participants?.FirstOrDefault(p => p.RealUserId == caller.UserId);
            _groups[model.Id] = new GroupChat
            {
                Id = model.Id,
                Name = model.Name,
                ParticipantPublicKey = model.ParticipantPublicKey,
                CreatorId = caller.UserId,
                ChatOwnerId = caller.UserId,
                CreatedAt = model.CreatedAt == default ? DateTime.UtcNow : model.CreatedAt,
                ChatStatus = model.ChatStatus,
                StateStatus = StateStatus.Synced,
                Participants = [new GroupChatParticipantUser { Id = me?.Id ?? Guid.NewGuid(), RealUserId = caller.UserId, ChatId = model.Id, Role = ChatRole.Admin }],
                Messages = [],
                Invites = []
            };
        }
        return Copy<GroupChat>(Group(caller, model.Id));
    }

    public async Task<List<ChatsKeys>> GroupStatuses(Caller caller, List<GroupChatDTO> local)
    {
        var pushes = new List<Push>();
        var created = new List<Guid>();
        List<ChatsKeys> reply;
        lock (_gate)
        {
            foreach (var dto in local ?? [])
            {
                if (!_groups.ContainsKey(dto.Id) && dto.CreatorId == caller.UserId)
                    created.Add(AddGroup(caller, Copy<GroupChat>(dto)).Id);
                if (_groups.TryGetValue(dto.Id, out var chat) && chat.DeletedAt == null && IsIn(chat, caller.UserId))
                    PushGroup(caller, chat, AddGroupMessages(caller, chat, dto.Messages ?? []), true, pushes);
            }
            reply = _groups.Values.Where(g => g.DeletedAt == null && IsIn(g, caller.UserId)).Select(g => new ChatsKeys
            {
                ChatId = g.Id,
                ChatStatus = g.ChatStatus,
                ParticipantPublicKey = g.ParticipantPublicKey,
                LastMessageId = g.LastMessage?.Id,
                LastMessageTimestamp = g.LastMessage?.SentAt
            }).ToList();
        }
        foreach (var chatId in created)
            await relay.JoinChat(caller.UserId, chatId);
        await relay.Send(pushes);
        return reply;
    }

    public GroupChat FindGroup(Caller caller, Guid chatId, Guid? after = null)
    {
        lock (_gate)
        {
            var chat = Copy<GroupChat>(Group(caller, chatId));
            var messages = chat.Messages!.OrderBy(m => m.SentAt).ToList();
            var index = messages.FindIndex(m => m.Id == after);
            chat.Messages = messages.Skip(index + 1).ToList();
            return chat;
        }
    }

    public async Task<List<GroupChatMessageDTO>> SendGroup(Caller caller, List<GroupChatMessageDTO> messages, bool many)
    {
        var pushes = new List<Push>();
        List<GroupChatMessageDTO> reply;
        lock (_gate)
        {
            foreach (var batch in messages.GroupBy(m => m.ChatId))
            {
                var chat = Group(caller, batch.Key);
                PushGroup(caller, chat, AddGroupMessages(caller, chat, batch), many, pushes);
            }
            reply = messages.Select(m => Copy<GroupChatMessageDTO>(_groups[m.ChatId!.Value].Messages!.First(s => s.Id == m.Id))).ToList();
        }
        await relay.Send(pushes);
        return reply;
    }

    private List<GroupChatMessage> AddGroupMessages(Caller caller, GroupChat chat, IEnumerable<GroupChatMessageDTO> messages)
    {
        var added = new List<GroupChatMessage>();
        foreach (var dto in messages.Where(d => chat.Messages!.All(m => m.Id != d.Id)))
        {
            dto.Chat = null;
            var message = Copy<GroupChatMessage>(dto);
            message.ChatId = chat.Id;
            message.RealSenderId = caller.UserId;
            message.Sender = _users[caller.UserId].Public;
            message.Message = string.Empty;
            message.StateStatus = StateStatus.Synced;
            if (message.Attachment != null)
            {
                message.Attachment.MessageId = message.Id;
                message.Attachment.Message = null;
                message.Attachment.LocalFilePath = null;
            }
            chat.Messages!.Add(message);
            added.Add(message);
        }
        chat.UpdatedAt = DateTime.UtcNow;
        return added;
    }

    // To the chat's other members: not to the sending device, which already holds the message.
    private static void PushGroup(Caller caller, GroupChat chat, List<GroupChatMessage> added, bool many, List<Push> pushes)
    {
        if (added.Count == 0)
            return;
        pushes.Add(many
            ? Push.Of("MultiUserChatMessagesReceived", Copy<List<GroupChatMessage>>(added), chat: chat.Id, except: caller)
            : Push.Of("MultiUserChatMessageReceived", Copy<GroupChatMessage>(added[0]), chat: chat.Id, except: caller));
    }

    public async Task<GroupChatInvite> CreateInvite(Caller caller, GroupChatInvite model)
    {
        var pushes = new List<Push>();
        GroupChatInvite reply;
        lock (_gate)
            reply = AddInvite(caller, model, pushes);
        await relay.Send(pushes);
        return reply;
    }

    private GroupChatInvite AddInvite(Caller caller, GroupChatInvite model, List<Push> pushes)
    {
        var chat = Group(caller, model.ChatId);
        var invite = chat.Invites!.FirstOrDefault(i => i.Id == model.Id);
        if (invite == null)
        {
            if (model.RealRecipientId is not Guid to || !_users.ContainsKey(to))
                throw new Fault(404, "Recipient not found");
            if (IsIn(chat, to))
                throw new Fault(409, "Already a member");
            invite = new GroupChatInvite
            {
                Id = model.Id,
                ChatId = chat.Id,
                RealInviterId = caller.UserId,
                Inviter = _users[caller.UserId].Public,
                RealRecipientId = to,
                Recipient = _users[to].Public,
                ChatName = chat.Name,
                Status = InviteStatus.Pending,
                StateStatus = StateStatus.Synced,
                EncryptedAesKey = model.EncryptedAesKey,
                EncryptedPrivateKey = model.EncryptedPrivateKey
            };
            chat.Invites!.Add(invite);
            pushes.Add(Push.Of("MultiUserChatInviteRecived", Copy<GroupChatInvite>(invite), user: to));
        }
        return Copy<GroupChatInvite>(invite);
    }

    /// <summary>Takes the invites the caller made while offline, then answers all invites to or from the caller.</summary>
    public async Task<List<GroupChatInvite>> AllInvites(Caller caller, List<GroupChatInvite> local)
    {
        var pushes = new List<Push>();
        List<GroupChatInvite> reply;
        lock (_gate)
        {
            foreach (var invite in (local ?? []).Where(i => i.RealInviterId == caller.UserId && Invites.All(known => known.Id != i.Id)))
            {
                try { AddInvite(caller, invite, pushes); }
                catch (Fault) { }
            }
            reply = Invites.Where(i => i.RealRecipientId == caller.UserId || i.RealInviterId == caller.UserId).Select(Copy<GroupChatInvite>).ToList();
        }
        await relay.Send(pushes);
        return reply;
    }

    public GroupChatInvite FindInvite(Caller caller, Guid inviteId)
    {
        lock (_gate)
        {
            var invite = Invites.FirstOrDefault(i => i.Id == inviteId &&
                (i.RealRecipientId == caller.UserId || i.RealInviterId == caller.UserId || IsIn(_groups[i.ChatId!.Value], caller.UserId)));
            return invite == null ? throw new Fault(404, "Invite not found") : Copy<GroupChatInvite>(invite);
        }
    }

    public async Task<GroupChat> AnswerInvite(Caller caller, AcceptInvite model, bool accept)
    {
        var pushes = new List<Push>();
        GroupChat reply;
        lock (_gate)
        {
            var invite = Invites.FirstOrDefault(i => i.Id == model.InviteId && i.RealRecipientId == caller.UserId)
                ?? throw new Fault(404, "Invite not found");
            if (invite.Status != InviteStatus.Pending)
                throw new Fault(409, "Invite already answered");
            var chat = _groups[invite.ChatId!.Value];
            if (chat.DeletedAt != null)
                throw new Fault(404, "Chat not found");
            if (accept)
            {
                invite.Status = InviteStatus.Accepted;
                var participant = new GroupChatParticipantUser { Id = Guid.NewGuid(), RealUserId = caller.UserId, ChatId = chat.Id, Role = ChatRole.Participant };
                chat.Participants!.Add(participant);
                var result = new GroupChatAcceptInviteResult { Invite = Copy<GroupChatInvite>(invite), Participant = Copy<GroupChatParticipantUser>(participant) };
                pushes.Add(Push.Of("MultiUserChatInvitationAccepted", result, chat: chat.Id, except: caller));
            }
            else
            {
                invite.Status = InviteStatus.Rejected;
                pushes.Add(Push.Of("MultiUserChatInvitationRejected", Copy<GroupChatInvite>(invite), user: invite.RealInviterId));
            }
            reply = Copy<GroupChat>(chat);
            if (!accept)
                (reply.Messages, reply.ChatStatus) = ([], ChatStatus.Rejected);
        }
        if (accept)
            await relay.JoinChat(caller.UserId, reply.Id);
        await relay.Send(pushes);
        return reply;
    }

    #endregion

    #region Files

    /// <summary>Keeps the encrypted bytes as sent, under an address no one can guess.</summary>
    public string SaveFile(byte[] bytes)
    {
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        lock (_gate)
            _files[id] = bytes;
        return "/Files/" + id;
    }

    public byte[]? File(string id)
    {
        lock (_gate)
            return _files.GetValueOrDefault(id);
    }

    #endregion

    #region Removal

    /// <summary>Applies a removal, records it under the next version and tells the chat's other side.</summary>
    public async Task<RemovalEvent> Remove(Caller caller, RemovalEventType type, RemovalEvent model)
    {
        var pushes = new List<Push>();
        RemovalEvent reply;
        lock (_gate)
        {
            var known = _removals.FirstOrDefault(e => e.Id == model.Id);
            if (known != null)
                return Copy<RemovalEvent>(known);

            var now = DateTime.UtcNow;
            switch (type)
            {
                case RemovalEventType.OnPrivateMessageDeleted:
                    Private(caller, model.ChatId).Messages!.RemoveAll(m => m.Id == model.MessageId);
                    break;
                case RemovalEventType.OnPrivateChatMessagesDeleted:
                    Private(caller, model.ChatId).Messages!.Clear();
                    break;
                case RemovalEventType.OnPrivateChatDeleted:
                    var chat = Private(caller, model.ChatId);
                    chat.Messages!.Clear();
                    chat.ChatStatus = ChatStatus.Deleted;
                    chat.DeletedAt = now;
                    break;
                case RemovalEventType.OnGroupChatMessageDeleted:
                    Group(caller, model.ChatId).Messages!.RemoveAll(m => m.Id == model.MessageId);
                    break;
                case RemovalEventType.OnGroupChatMessagesDeleted:
                    Group(caller, model.ChatId).Messages!.Clear();
                    break;
                case RemovalEventType.OnGroupChatDeleted:
                    var group = Group(caller, model.ChatId);
                    group.Messages!.Clear();
                    group.ChatStatus = ChatStatus.Deleted;
                    group.DeletedAt = now;
                    break;
            }

            var removal = new RemovalEvent
            {
                Id = model.Id, ChatId = model.ChatId, MessageId = model.MessageId, EventType = type,
                UserId = caller.UserId, OccurredAt = now, Version = ++_version
            };
            _removals.Add(removal);
            reply = Copy<RemovalEvent>(removal);
            pushes.Add(_chats.TryGetValue(model.ChatId, out var privateChat)
                ? Push.Of(type.ToString(), reply, user: Other(privateChat, caller.UserId))
                : Push.Of(type.ToString(), reply, chat: model.ChatId, except: caller));
        }
        await relay.Send(pushes);
        return reply;
    }

    /// <summary>The removals in the given chats (of which the caller is a member) after the last one the caller holds.</summary>
    public List<RemovalEvent> SyncRemovals(Caller caller, RemovalEventDTO request)
    {
        lock (_gate)
        {
            var after = _removals.FirstOrDefault(e => e.Id == request.LastRemovalEvent?.Id)?.Version ?? 0;
            var chats = (request.PrivateChatsIds ?? []).Concat(request.GroupChatsIds ?? []).ToHashSet();
            return _removals
                .Where(e => e.Version > after && chats.Contains(e.ChatId) &&
                    (_chats.TryGetValue(e.ChatId, out var p) ? IsIn(p, caller.UserId) : _groups.TryGetValue(e.ChatId, out var g) && IsIn(g, caller.UserId)))
                .Select(Copy<RemovalEvent>)
                .ToList();
        }
    }

    #endregion

    #region Calls

    private PrivateCall Call(Caller caller, Guid callId) =>
        _calls.TryGetValue(callId, out var call) && call.IsParticipant(caller.UserId) ? call : throw new Fault(404, "Call not found");

    // The caller as the callee's devices see it: the caller's PeerJS id and the call's E2EE key.
    private ExtendedCallResponse Offer(PrivateCall call) =>
        new(Copy<UserModel>(_users[call.RealInviterId!.Value].Public), call.RealInviterCallId!, call.Id, new E2eeSessionKey(call.SessionKey!, call.SessionNonce!));

    private PrivateCall CallView(PrivateCall call)
    {
        var view = Copy<PrivateCall>(call);
        view.RealInviter = Copy<UserModel>(_users[call.RealInviterId!.Value].Public);
        view.RealRecipient = Copy<UserModel>(_users[call.RealRecipientId!.Value].Public);
        return view;
    }

    // The asking device, by the server-side UniqueId the client passes, else the token's device.
    private Caller DeviceCaller(Caller caller, string? uniqueId) =>
        caller with { DeviceId = _users[caller.UserId].Devices.FirstOrDefault(d => d.UniqueId == uniqueId)?.DeviceId ?? caller.DeviceId };

    public async Task<Guid> CreateCall(Caller caller, string? targetUsername, string? callerCallId, E2eeSessionKey? session)
    {
        var pushes = new List<Push>();
        PrivateCall call;
        lock (_gate)
        {
            var callee = ByName(targetUsername);
            if (callee == null || callee.User.Id == caller.UserId)
                throw new Fault(404, "Target user not found");
            call = new PrivateCall
            {
                Id = Guid.NewGuid(),
                RealInviterId = caller.UserId,
                RealInviterCallId = callerCallId,
                SessionKey = session?.KeyB64,
                SessionNonce = session?.BaseNonceB64,
                RealRecipientId = callee.User.Id,
                Status = InviteStatus.Pending,
                CreatedAt = DateTime.UtcNow
            };
            _calls[call.Id] = call;
            pushes.Add(Push.Of("RecievePrivateVideoCall", Offer(call), user: callee.User.Id));
        }
        await relay.Send(pushes);
        return call.Id;
    }

    public async Task<Guid> AcceptCall(Caller caller, Guid callId, string? calleeCallId, string? uniqueDeviceId)
    {
        var pushes = new List<Push>();
        lock (_gate)
        {
            var call = Call(caller, callId);
            if (call.RealRecipientId != caller.UserId || call.Status != InviteStatus.Pending)
                throw new Fault(409, "The call is not ringing here");
            call.RealRecipientCallId = calleeCallId;
            call.Status = InviteStatus.Accepted;
            call.IsVisited = true;
            call.StartedAt = call.UpdatedAt = DateTime.UtcNow;
            var callee = Copy<UserModel>(_users[caller.UserId].Public);
            var key = new E2eeSessionKey(call.SessionKey!, call.SessionNonce!);
            pushes.Add(Push.Of("AcceptVideoCallByFriend", new ExtendedCallResponse(callee, calleeCallId!, call.Id, key), user: call.RealInviterId));
            pushes.Add(Push.Of("PrivateCallAcceptedOnOtherDevice", Offer(call), user: caller.UserId, except: DeviceCaller(caller, uniqueDeviceId)));
        }
        await relay.Send(pushes);
        return callId;
    }

    /// <summary>
    /// Rejects, cancels or ends a call. A cancel of a call already accepted ends it, as the client
    /// hangs up with the Canceled status.
    /// </summary>
    public async Task<PrivateCall> ChangeCall(Caller caller, Guid callId, InviteStatus status, bool visited, string? uniqueDeviceId)
    {
        var pushes = new List<Push>();
        PrivateCall reply;
        lock (_gate)
        {
            var call = Call(caller, callId);
            if (call.Status is not (InviteStatus.Pending or InviteStatus.Accepted))
                throw new Fault(409, "The call is over");
            var now = DateTime.UtcNow;
            var me = Copy<UserModel>(_users[caller.UserId].Public);
            var other = call.RealInviterId == caller.UserId ? call.RealRecipientId!.Value : call.RealInviterId!.Value;
            if (status == InviteStatus.Rejected)
            {
                pushes.Add(Push.Of("RejectVideoCallByFriend", me, user: other));
                pushes.Add(Push.Of("PrivateCallRejectedOnOtherDevice", Copy<UserModel>(_users[other].Public), user: caller.UserId, except: DeviceCaller(caller, uniqueDeviceId)));
            }
            else if (status == InviteStatus.Ended || call.Status == InviteStatus.Accepted)
            {
                status = InviteStatus.Ended;
                call.EndedAt = now;
                call.Duration = (now - (call.StartedAt ?? now)).ToString(@"hh\:mm\:ss");
                pushes.Add(Push.Of("CallEndedAsync", me, user: other));
            }
            else
            {
                status = InviteStatus.Canceled;
                pushes.Add(Push.Of("CanceledPrivateVideoCall", me, user: other));
            }
            call.Status = status;
            call.IsVisited = visited;
            call.UpdatedAt = now;
            reply = CallView(call);
        }
        await relay.Send(pushes);
        return reply;
    }

    public PrivateCall CurrentCall(Caller caller, CurrentCall model)
    {
        lock (_gate)
            return Guid.TryParse(model.CallId, out var id) ? CallView(Call(caller, id)) : throw new Fault(404, "Call not found");
    }

    /// <summary>A call still ringing for the caller (the caller's side gives up after 120 s), or null.</summary>
    public ExtendedCallResponse? ActiveCall(Caller caller)
    {
        lock (_gate)
            return _calls.Values
                .Where(c => c.RealRecipientId == caller.UserId && c.Status == InviteStatus.Pending && c.CreatedAt > DateTime.UtcNow.AddSeconds(-120))
                .OrderByDescending(c => c.CreatedAt)
                .Select(Offer)
                .FirstOrDefault();
    }

    #endregion
}
