/*
 * Links one user to one group chat with a role, which defaults to Participant.
 */
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;
using Terminus.DAL.Models.DataBaseModels.Enums;
using System.ComponentModel.DataAnnotations.Schema;

namespace Terminus.DAL.Models.DataBaseModels.Chats.GroupChats
{
    public class GroupChatParticipantUser
    {
        [Key]
        public Guid Id { get; set; }
        public Guid? RealUserId { get; set; }
        /// <summary>
        /// Both navigations are left out of JSON, so a serialized membership carries only the ids
        /// and role.
        /// </summary>
        [JsonIgnore]
        [ForeignKey("RealUserId")]
        public virtual UserModel User { get; set; }
        public Guid? ChatId { get; set; }
        [JsonIgnore]
        public virtual GroupChat Chat { get; set; }
        public ChatRole Role { get; set; } = ChatRole.Participant;
    }
}
