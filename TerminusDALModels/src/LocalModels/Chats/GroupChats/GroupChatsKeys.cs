/*
 * Group chat counterpart of the private chat key snapshot: status, participant public key (empty
 * by default), and an optional last message id and timestamp.
 */
using Terminus.DAL.Models.App.Enums;

namespace Terminus.DAL.Models.LocalModels.Chats.GroupChats;

public class GroupChatsKeys
{
    public Guid ChatId { get; set; }
    public Terminus.DAL.Models.App.Enums.ChatStatus ChatStatus { get; set; }
    public string ParticipantPublicKey { get; set; } = string.Empty;
    public Guid? LastMessageId { get; set; }

    public DateTime? LastMessageTimestamp { get; set; }
}
