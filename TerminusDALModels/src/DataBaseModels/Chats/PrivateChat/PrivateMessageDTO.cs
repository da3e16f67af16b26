/*
 * Stores one encrypted private message with its sender, chat link, state and optional attachment;
 * the second constructor builds it field by field from a PrivateMessage.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Terminus.DAL.Models.Abstractions;
using Terminus.DAL.Models.App.Enums;
using Terminus.DAL.Models.LocalModels.Chats.PrivateChat;

namespace Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat
{
    public class PrivateMessageDTO: IMessage
    {
        [Key]
        public Guid Id { get; set; }        
        public Guid? RealSenderId { get; set; }
        public UserModel? Sender { get; set; }
        
        /// <summary>
        /// Parameterless construction stamps the current UTC time; the copying constructor replaces
        /// it with the source's SentAt.
        /// </summary>
        public DateTime SentAt { get; set; } = DateTime.UtcNow;

        public Guid? ChatId { get; set; }
        /// <summary>
        /// Leaves the chat out of JSON, so a serialized message does not embed its chat.
        /// </summary>
        [JsonIgnore]
        public virtual PrivateChat? Chat { get; set; }

        public string EncryptedMessage { get; set; } = string.Empty;
        public StateStatus? StateStatus { get; set; }
        public PrivateMessageAttachmentDTO? Attachment { get; set; }

        public PrivateMessageDTO() { }
        public PrivateMessageDTO(PrivateMessage message)
        {
            Id = message.Id;
            SentAt = message.SentAt;
            ChatId = message.ChatId;
            Chat = message.Chat;
            EncryptedMessage = message.EncryptedMessage;
            RealSenderId = message.RealSenderId;
            Sender = message.Sender;
            StateStatus = message.StateStatus;
            // A missing attachment stays null; otherwise it is wrapped in a new
            // PrivateMessageAttachmentDTO.
            Attachment = message.Attachment == null ? null : new PrivateMessageAttachmentDTO(message.Attachment);
        }
        
    }
}
