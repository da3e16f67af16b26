/*
 * Links the initiating and receiving users of a private chat, and stores an optional device id and
 * unique id string for each side next to the nullable user ids and entities.
 */
using Terminus.DAL.Models.DataBaseModels;

namespace Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;

public class PrivateChatVariation
{
   public Guid Id { get; set; }
   public Guid? RealInitiatorId { get; set; }

   public virtual UserModel? RealInitiator { get; set; }
   public Guid? RealRecipientId { get; set; }

   public virtual UserModel? RealRecipient { get; set; }
   public string? RecipientInteractionDeviceId { get; set; }
   public string? RecipientInteractionUniqueId { get; set; }
   public string? InitiatorInteractionDeviceId { get; set; }
   public string? InitiatorInteractionUniqueId { get; set; }
}
