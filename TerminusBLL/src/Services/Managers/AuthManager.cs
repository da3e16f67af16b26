/*
 * The signed-in state: the token, user id and user name in SecureStorage (the keys SessionManager
 * clears on logout) and in UserSettings; the server's view of the user, subscription included,
 * fetched into UserSettings, the local Users table and the news line.
 * Server: {API_USER_DATA}GetUserData and {API_USER_DATA}UpdateSubscription, both taking
 * UserDataDTO{DeviceId} and answering the user as UserDTO.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Terminus.BLL.Interfaces;
using Terminus.BLL.Services.SessionManagerService;
using Terminus.DAL.Models.DataBaseModels.Enums;
using Terminus.DAL.Models.LocalModels.Authentication;
using Terminus.DAL.Models.LocalModels.User;
using Terminus.Settings.Settings;

namespace Terminus.BLL.Managers
{
    public class AuthManager : IAuthManager
    {
        /// <summary>
        /// ApiService reads the bearer token from SecureStorage under the same "auth" key, so the
        /// two must stay equal.
        /// </summary>
        private const string AuthKey = "auth";
        private const string UserNameKey = "username";
        private const string PasswordKey = "pass";
        private const string CurrentUserIDKey = "current_user_id";
        private const string CurrentUserUserNameKey = "current_user_username";

        private readonly IApiService _apiService;
        private readonly ISessionManager _sessionManager;
        private readonly IUserManager _userManager;
        private readonly ISystemNewsMessagesService _systemNewsMessagesService;
        private readonly ICentralHubClient _centralHubClient;

        public AuthManager(IApiService apiService, ISessionManager sessionManager, IUserManager userManager,
            ISystemNewsMessagesService systemNewsMessagesService, ICentralHubClient centralHubClient)
        {
            _apiService = apiService;
            _sessionManager = sessionManager;
            _userManager = userManager;
            _systemNewsMessagesService = systemNewsMessagesService;
            _centralHubClient = centralHubClient;
        }

        /// <summary>
        /// Counts as authenticated whenever any token is stored; it is neither checked against the
        /// server nor for expiry.
        /// </summary>
        public async Task<bool> IsAuthenticatedAsync()
        {
            return !string.IsNullOrEmpty(await SecureStorage.GetAsync(AuthKey));
        }

        public async Task SetAuthTokenAsync(string token)
        {
            await SecureStorage.SetAsync(AuthKey, token);
        }

        /// <summary>
        /// Both this method and SaveUserUserName set the in-memory setting and the persisted
        /// SecureStorage entry together, so later reads agree with each other.
        /// </summary>
        public async Task SaveUserId(Guid userId)
        {
            UserSettings.Instance.CURRENT_USER_ID = userId;
            await SecureStorage.SetAsync(CurrentUserIDKey, userId.ToString());
        }

        public async Task SaveUserUserName(string UserName)
        {
            UserSettings.Instance.CURRENT_USER_USERNAME = UserName;
            await SecureStorage.SetAsync(CurrentUserUserNameKey, UserName);
        }

        // Logout: the server forgets this device, the stored session goes, the hub stops and the
        // login page opens.
        public async Task ClearAuthTokenAsync()
        {
            // The session is cleared before the hub stops. When no Shell exists yet, the
            // navigation step is skipped.
            await _sessionManager.ClearUserSessionData();
            await _centralHubClient.StopAsync();
            if (Shell.Current != null)
                await Shell.Current.GoToAsync("/AuthPage");
        }

        /// <summary>
        /// Both relogin methods write the same two keys, so the latest login or registration
        /// replaces the earlier one.
        /// </summary>
        public async Task SaveDataForReloginAsync(LoginModel model)
        {
            await SecureStorage.SetAsync(UserNameKey, model.Username);
            await SecureStorage.SetAsync(PasswordKey, model.Password);
        }

        public async Task SaveDataForReloginAfterRegistrationAsync(RegisterModel model)
        {
            await SecureStorage.SetAsync(UserNameKey, model.UserName);
            await SecureStorage.SetAsync(PasswordKey, model.Password);
        }

        /// <summary>
        /// A new object is built on each call: the token is read from storage and the device id
        /// comes from SessionManager.GetMachineGuid. The push tokens are null and the platform is
        /// fixed to "windows".
        /// </summary>
        public async Task<AuthenticatedUser> GetAuthenticatedUser()
        {
            return new AuthenticatedUser
            {
                JwtToken = await SecureStorage.GetAsync(AuthKey),
                DeviceId = SessionManager.GetMachineGuid(),
                FCMPlatform = "fcmv1",
                FCMToken = null,
                DeviceName = Environment.UserName + "@" + Environment.MachineName,
                DevicePlatform = "windows",
                VoIPToken = null,
                APNsToken = null
            };
        }

        // Throws when the server cannot be asked; callers then send the user to the login page.
        public async Task GetUserData()
        {
            // Both server calls send this machine's id and pass the returned user through
            // ApplyUserAsync, so GetUserData and UpdateSubscription differ only in the endpoint.
            await ApplyUserAsync(await _apiService.SendRequestAsyncWithJWT<UserDataDTO, UserDTO>(
                GlobalSettings.Instance.API_USER_DATA + "GetUserData", new UserDataDTO { DeviceId = SessionManager.GetMachineGuid() }));
        }

        public async Task UpdateSubscription()
        {
            await ApplyUserAsync(await _apiService.SendRequestAsyncWithJWT<UserDataDTO, UserDTO>(
                GlobalSettings.Instance.API_USER_DATA + "UpdateSubscription", new UserDataDTO { DeviceId = SessionManager.GetMachineGuid() }));
        }

        /// <summary>
        /// Runs in order: identity settings, then subscription fields and the active flag, then the
        /// local Users table, then the news line.
        /// </summary>
        private async Task ApplyUserAsync(UserDTO user)
        {
            var settings = UserSettings.Instance;
            settings.CURRENT_USER_ID = user.Id;
            settings.CURRENT_USER_USERNAME = user.Username;
            settings.CURRENT_USER_FULLNAME = user.FullName;

            var sub = user.Subscription;
            // A null subscription reads as Inactive, with SUB_DEVICE_ID null and SubscribedUntil
            // stored as DateTime.MinValue.
            var status = sub?.SubStatus ?? SubStatus.Inactive;
            settings.SUB_DEVICE_ID = sub?.DeviceId;
            await settings.SetSubStatus((int)status);
            await settings.SetSubUntil(sub?.SubscribedUntil ?? DateTime.MinValue);
            // Active is the lifetime plan; Unconfirmed runs until SubscribedUntil.
            settings.IS_ACTIVE_SUB = status == SubStatus.Active
                || (status == SubStatus.Unconfirmed && sub!.SubscribedUntil > DateTime.UtcNow);

            await _userManager.UpdateSubscribtion(user);

            // Exactly one of the two calls runs each time, so the subscription news message
            // follows the latest status.
            if (settings.IS_ACTIVE_SUB)
                await _systemNewsMessagesService.RemoveSubscriptionMessageAsync();
            else
                await _systemNewsMessagesService.AddSubscriptionMessageAsync();
        }
    }
}
