/*
 * Declares the group chat invite contract: creating invites from a model or from a chat id and
 * recipient, changing status and state status, and listing or syncing invites. Writes return
 * TeldevikResult, and lookup by id may return null.
 */
using Teldevik.Infrastructure;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;

namespace Terminus.BLL.Interfaces;

public interface IGroupChatInvitesManager {
    Task<TeldevikResult<GroupChatInvite>> CreateChatInviteAsync(GroupChatInvite model);
    Task<TeldevikResult<GroupChatInvite>> CreateChatInviteAsync(Guid chatId, UserModel recipient);

    Task<TeldevikResult<GroupChatInvite>> ChangeChatInviteStatusAsync(GroupChatInvite model);


    /// <summary>
    /// A separate change from ChangeChatInviteStatusAsync, although both take and return the whole
    /// invite.
    /// </summary>
    Task<TeldevikResult<GroupChatInvite>> ChangeChatInviteStateStatusAsync(GroupChatInvite model);

    Task<List<GroupChatInvite>> GetPendingChatsInvitesAsync();

    /// <summary>
    /// Takes GroupChatInvite models, whereas the private chat sync takes PrivateChatDTO.
    /// </summary>
    Task SyncLocalStateToSyncedAsync(List<GroupChatInvite> invites);

    Task<List<GroupChatInvite>> GetChatsInvitesAsync();

    Task<GroupChatInvite?> FindPendingChatInviteById(Guid inviteId);
}
