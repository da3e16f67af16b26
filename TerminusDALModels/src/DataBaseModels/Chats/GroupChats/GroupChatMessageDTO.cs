/*
 * Carries a group chat message in a shape that implements IMessage, built either empty or by
 * copying a GroupChatMessage.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using Terminus.DAL.Models.Abstractions;
using Terminus.DAL.Models.App.Enums;
using Terminus.DAL.Models.LocalModels.Chats.GroupChats;

namespace Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;

public class GroupChatMessageDTO : IMessage
{
   [Key]
   public Guid Id { get; set; }

   public Guid? ChatId { get; set; }
   public virtual GroupChat? Chat { get; set; }             // навигационное свойство EF Core

   public string EncryptedMessage { get; set; } = string.Empty;
   /// <summary>
   /// Parameterless construction stamps the current UTC time, and the copy constructor overwrites
   /// it.
   /// </summary>
   public DateTime SentAt { get; set; } = DateTime.UtcNow;
   public GroupMessageAttachmentDTO? Attachment { get; set; }

   public Guid? RealSenderId { get; set; }

   /// <summary>
   /// Binds Sender to RealSenderId as its foreign key.
   /// </summary>
   [ForeignKey("RealSenderId")]
   public UserModel? Sender { get; set; }

   public StateStatus? StateStatus { get; set; }

   public GroupChatMessageDTO()
   {
   }

   public GroupChatMessageDTO(GroupChatMessage model)
   {
      Id = model.Id;
      SentAt = model.SentAt;
      ChatId = model.ChatId;
      Chat = model.Chat;
      EncryptedMessage = model.EncryptedMessage;
      RealSenderId = model.RealSenderId;
      Sender = model.Sender;
      StateStatus = model.StateStatus;
      // Chat and Sender are assigned as the same references, while a non-null attachment is
      // wrapped in a new GroupMessageAttachmentDTO.
      Attachment = model.Attachment == null ? null : new(model.Attachment);
   }
}
