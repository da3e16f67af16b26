/*
 * Declares one asynchronous operation that updates users' avatars.
 */
namespace Terminus.BLL.Interfaces;

public interface IUserAvatarService
{
    Task UpdateUsersAvatar();
}
