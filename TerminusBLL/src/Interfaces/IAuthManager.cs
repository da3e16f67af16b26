/*
 * Declares the login-state contract. It covers storing and clearing a token, saving the user id
 * and name, keeping login or registration data for re-login, and reading back the signed-in user.
 */
using System;
using System.Threading.Tasks;
using Terminus.DAL.Models.LocalModels.Authentication;
using Terminus.DAL.Models.LocalModels.User;

namespace Terminus.BLL.Interfaces;

public interface IAuthManager {
    Task<bool> IsAuthenticatedAsync();
    Task SetAuthTokenAsync(string token);
    Task SaveUserId(Guid userId);
    Task SaveUserUserName(string UserName);
    Task ClearAuthTokenAsync();

    Task SaveDataForReloginAsync(LoginModel model);
    Task SaveDataForReloginAfterRegistrationAsync(RegisterModel model);

    Task<AuthenticatedUser> GetAuthenticatedUser();


    /// <summary>
    /// Returns a bare Task, so callers get no user data from the return value.
    /// </summary>
    Task GetUserData();
    Task UpdateSubscription();
}
