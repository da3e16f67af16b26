/*
 * Snapshot of one private chat for key syncing: its status, the participant public key (empty
 * rather than null by default), and an optional last message id and timestamp.
 */
using Terminus.DAL.Models.App.Enums;

namespace Terminus.DAL.Models.LocalModels.Chats.PrivateChat;

public class ChatsKeys
{
    public Guid ChatId { get; set; }
    public Terminus.DAL.Models.App.Enums.ChatStatus ChatStatus { get; set; }
    public string ParticipantPublicKey { get; set; } = string.Empty;
    public Guid? LastMessageId { get; set; }

    public DateTime? LastMessageTimestamp { get; set; }
}
