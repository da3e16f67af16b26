/*
 * Declares one operation that stores a group chat participant, given as a GroupChatParticipantUser
 * model.
 */
using System.Threading.Tasks;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;

namespace Terminus.BLL.Interfaces
{
    public interface IGroupChatParticipantManager
    {
        Task CreateParticipant(GroupChatParticipantUser model);
    }
}
