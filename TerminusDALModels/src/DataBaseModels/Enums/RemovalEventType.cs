/*
 * Names six removal kinds: one message, all messages, or a whole chat, private or group.
 */
namespace Terminus.DAL.Models.DataBaseModels.Enums;

/// <summary>What a removal event removed.</summary>
public enum RemovalEventType
{
    OnPrivateMessageDeleted,
    OnPrivateChatMessagesDeleted,
    OnPrivateChatDeleted,
    OnGroupChatMessageDeleted,
    OnGroupChatMessagesDeleted,
    OnGroupChatDeleted
}
