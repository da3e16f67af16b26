/*
 * Accepts a group invite, identified only by the invite's id.
 */
namespace Terminus.DAL.Models.LocalModels.Chats.GroupChats
{
    public class AcceptInvite
    {
        public Guid InviteId { get; set; }
    }
}
