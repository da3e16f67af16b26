/*
 * Pairs a chat id with a message id, MeasageId, for a lookup by both.
 */
namespace Terminus.DAL.Models.LocalModels.Chats.PrivateChat
{
    public class FindChatWithMessagesAfterById
    {
        public Guid ChatId { get; set; }
        public Guid MeasageId { get; set; }
    }
}
