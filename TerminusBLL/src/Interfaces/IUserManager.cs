/*
 * Declares storing users and looking them up by id, username or search query. Users can be added
 * with or without a private key. Profiles can be loaded and updated from a profile DTO or from a
 * full server DTO.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.LocalModels.User;

namespace Terminus.BLL.Interfaces
{
    public interface IUserManager
    {
        Task<List<UserModel>> GetAllUsersAsync();
        /// <summary>
        /// The nullable return types mean lookups by id or username may yield null when no user is
        /// found.
        /// </summary>
        Task<UserModel?> GetUserByIdAsync(Guid id);
        Task<UserModel?> GetUserByUsernameAsync(string username);
        Task AddUserAsync(UserModel userModel);
        Task AddUserAsync(UserModel userModel, string privateKey);
        Task UpdateUserAsync(UserModel userModel);
        Task DeleteUserAsync(Guid id);

        /// <summary>
        /// Has the same signature as GetUserByIdAsync.
        /// </summary>
        public Task<UserModel?> FindUserById(Guid id);

        public Task<List<UserModel>> GetUserBySearch(string SearchQuery);

        public Task UpdateSubscribtion(UserDTO userDto);

        Task<UserProfileDTO?> LoadProfileAsync();

        Task UpdateProfileAsync(UserProfileDTO userProfile, Guid userId);

        Task UpdateProfileFromServerAsync(UserProfileFullDTO profile);

        /// <summary>
        /// Returns only user ids, excluding the current user.
        /// </summary>
        Task<List<UserIdOnlyDTO>> GetAllUserIdsExceptCurrentAsync();

        Task<List<UserModel>> GetAllUsersWithAvatarAsync();
    }
}
