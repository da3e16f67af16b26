namespace Terminus.DAL.Models.LocalModels.Chats.PrivateChat
{
    /// <summary>
    /// Request model for creating chat variations
    /// </summary>
    public class ChatVariationsRequest
    {
        /// <summary>
        /// The ID of the private chat
        /// </summary>
        public Guid ChatId { get; set; }
    }
}
