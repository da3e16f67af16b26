/*
 * Request to accept a private chat, carrying the recipient's id, public key and interacting device
 * id.
 */
namespace Terminus.DAL.Models.LocalModels.Chats.PrivateChat
{
    public class AcceptChat
    {
        public Guid ChatId { get; set; }
        public Guid RecipientId { get; set; }
        public string RecipientPublicKey { get; set; }
        public string InteractionDeviceId { get; set; }
    }
}
