/*
 * Records an invitation from one user to another to join a group chat, with the chat's name, the
 * invite status and optional encrypted AES and private keys.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Terminus.DAL.Models.App.Enums;
using Terminus.DAL.Models.DataBaseModels.Enums;

namespace Terminus.DAL.Models.DataBaseModels.Chats.GroupChats
{
    public class GroupChatInvite
    {
        [Key]
        public Guid Id { get; set; }
        public Guid? ChatId { get; set; }
        public Guid? RealInviterId { get; set; }
        /// <summary>
        /// Needed because EF Core's convention would look for InviterId; the same holds for
        /// RealRecipientId below.
        /// </summary>
        [ForeignKey("RealInviterId")]
        public virtual UserModel? Inviter { get; set; }
        public Guid? RealRecipientId { get; set; }
        [ForeignKey("RealRecipientId")]
        public virtual UserModel? Recipient { get; set; }
        public string ChatName { get; set; }
        public InviteStatus Status { get; set; }
        public StateStatus? StateStatus { get; set; }
        public string? EncryptedAesKey { get; set; }
        public string? EncryptedPrivateKey { get; set; }
    }
}
