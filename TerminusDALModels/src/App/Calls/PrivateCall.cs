/*
 * Describes a one-to-one call between two users. It stores nullable inviter and recipient ids with
 * their user entities, a call id for each side, session key and nonce strings, a status and
 * timestamps. The user entities are left out of JSON, while Inviter and Recipient expose them as
 * UserDTO values built on each read.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.DataBaseModels.Enums;
using Terminus.DAL.Models.LocalModels.User;

namespace Terminus.DAL.Models.App.Calls;

public class PrivateCall
{
   public Guid Id { get; set; }
   public Guid? RealInviterId { get; set; }

   public string? RealInviterCallId { get; set; }
   public string? SessionKey { get; set; }
   public string? SessionNonce { get; set; }

   public string? RealRecipientCallId { get; set; }

   [JsonIgnore]
   public virtual UserModel? RealInviter { get; set; }

   [NotMapped]
   public virtual UserDTO Inviter
   {
      get => new(RealInviter!);
   }
   public Guid? RealRecipientId { get; set; }

   [JsonIgnore]
   public virtual UserModel? RealRecipient { get; set; }

   [NotMapped]
   public virtual UserDTO Recipient
   {
      get => new(RealRecipient!);
   }

   public InviteStatus Status { get; set; }
   public bool IsVisited { get; set; }

   /// <summary>
   /// True when userId matches either side; a side whose id is null never matches.
   /// </summary>
   public bool IsParticipant(Guid userId)
   {
      return RealInviterId == userId || RealRecipientId == userId;
   }

   public DateTime? StartedAt { get; set; }
   public DateTime? EndedAt { get; set; }
   public string? Duration { get; set; }
   public DateTime CreatedAt { get; set; }
   public DateTime? UpdatedAt { get; set; }
   public DateTime? DeletedAt { get; set; }
}
