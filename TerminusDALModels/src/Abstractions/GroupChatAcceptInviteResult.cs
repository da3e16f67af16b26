/*
 * Holds a group chat invite together with a group chat participant as one accept-invite result.
 */
using Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;

namespace Terminus.DAL.Models.Abstractions;

public class GroupChatAcceptInviteResult
{
   public GroupChatInvite Invite { get; set; }
   public GroupChatParticipantUser Participant { get; set; }
}
