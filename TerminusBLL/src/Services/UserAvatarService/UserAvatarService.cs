/*
 * Fetches current profile data, including avatars, for every locally known user except the current
 * one. It sends their IDs to the user-data API and passes each returned profile to the user
 * manager to store. Errors are logged rather than thrown, so the polling loop keeps going.
 */
using Terminus.BLL.Interfaces;
using Terminus.DAL.Models.LocalModels.User;
using Terminus.Settings.Settings;

namespace Terminus.BLL.Services.UserAvatarService
{
    public class UserAvatarService : IUserAvatarService
    {
        private readonly ISlackLogger _slackLogger;
        private readonly IUserManager _userManager;
        private readonly IApiService _apiService;

        public UserAvatarService(ISlackLogger slackLogger, IUserManager userManager, IApiService apiService)
        {
            _slackLogger = slackLogger;
            _userManager = userManager;
            _apiService = apiService;
        }

        public async Task UpdateUsersAvatar()
        {
            try
            {
                var userIds = await _userManager.GetAllUserIdsExceptCurrentAsync();
                // With no other users known, no request is sent.
                if (userIds != null && userIds.Any())
                {
                    // One request carries all IDs; the server answers with full profiles for the
                    // users it returns.
                    var users = await _apiService.SendRequestAsyncWithJWT<List<UserIdOnlyDTO>, List<UserProfileFullDTO>>(GlobalSettings.Instance.API_USER_DATA + @"GetUsersAvatars", userIds);
                    if (users != null && users.Any())
                    {
                        foreach (var user in users)
                        {
                            // Profiles are stored one at a time; an exception on one ends the
                            // loop, and the remaining profiles wait for the next refresh.
                            await _userManager.UpdateProfileFromServerAsync(user);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("Error updating users avatar:" + ex.Message);
            }
        }
    }
}
