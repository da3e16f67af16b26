/*
 * Users kept in the local database (Users, their avatars and subscriptions). A user looked up by
 * name that the database does not hold is asked of the server (/Users/FindUserByUsername). The
 * signed-in user's private key goes to SecureStorage under the user id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Storage;
using Terminus.BLL.Interfaces;
using Terminus.DAL;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.DataBaseModels.Subscriptions;
using Terminus.DAL.Models.DataBaseModels.User;
using Terminus.DAL.Models.LocalModels.Chats.PrivateChat;
using Terminus.DAL.Models.LocalModels.User;
using Terminus.Settings.Settings;

namespace Terminus.BLL.Managers
{
    /// <summary>
    /// Each method opens and disposes its own context. Lookups by id or name include the avatar,
    /// and results are returned untracked.
    /// </summary>
    public class UserManager : IUserManager
    {
        private readonly IDbContextFactory<AppDbContext> _dbFactory;
        private readonly IApiService _apiService;
        private readonly ISlackLogger _slackLogger;

        public UserManager(IDbContextFactory<AppDbContext> dbFactory, IApiService apiService, ISlackLogger slackLogger)
        {
            _dbFactory = dbFactory;
            _apiService = apiService;
            _slackLogger = slackLogger;
        }

        public async Task<List<UserModel>> GetAllUsersAsync()
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            return await db.Users.AsNoTracking().ToListAsync();
        }

        public async Task<List<UserModel>> GetAllUsersWithAvatarAsync()
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            return await db.Users.Include(u => u.Avatar).AsNoTracking().ToListAsync();
        }

        /// <summary>
        /// The same as FindUserById.
        /// </summary>
        public async Task<UserModel?> GetUserByIdAsync(Guid id) => await FindUserById(id);

        public async Task<UserModel?> FindUserById(Guid id)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            return await db.Users.Include(u => u.Avatar).AsNoTracking().FirstOrDefaultAsync(u => u.Id == id);
        }

        public async Task<UserModel?> GetUserByUsernameAsync(string username)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // The local database is checked first. The server is asked only when no stored user
            // has this exact name.
            var user = await db.Users.Include(u => u.Avatar).AsNoTracking().FirstOrDefaultAsync(u => u.UserName == username);
            if (user != null)
                return user;

            user = await FindOnServerAsync(username);
            // A user from the server is stored through AddUserAsync, but the object returned is
            // the server's copy, with PrivateKey cleared.
            if (user != null)
                await AddUserAsync(user);
            return user;
        }

        public async Task<List<UserModel>> GetUserBySearch(string SearchQuery)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // Loads every user and filters in memory on user name or full name, ignoring case.
            var users = (await db.Users.Include(u => u.Avatar).AsNoTracking().ToListAsync())
                .Where(u => (u.UserName?.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase) ?? false)
                         || (u.FullName?.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase) ?? false))
                .ToList();
            if (users.Count > 0)
                return users;

            // Only when nothing matches locally is the query sent to the server as an exact user
            // name. A user found that way is returned without being stored, unlike in
            // GetUserByUsernameAsync.
            var found = await FindOnServerAsync(SearchQuery);
            return found == null ? users : [found];
        }

        private async Task<UserModel?> FindOnServerAsync(string username)
        {
            try
            {
                var user = await _apiService.SendRequestAsyncWithJWT<SearchBy<string>, UserModel?>(
                    GlobalSettings.Instance.SERVER_URL + "/Users/FindUserByUsername", new SearchBy<string>(username));
                // The private key is cleared on the server's result before it is returned.
                if (user != null)
                    user.PrivateKey = null;
                return user;
            }
            catch (Exception ex)
            {
                // Failures are logged and give null, the same result as a user that does not
                // exist.
                await _slackLogger.LogAsync("Error finding user on server: " + ex.Message);
                return null;
            }
        }

        public async Task AddUserAsync(UserModel userModel)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var existing = await db.Users.FindAsync(userModel.Id);
            // A new row copies six fields. An existing row gets its user name and full name
            // overwritten, even with null, and keeps its PublicKey when the new one is null;
            // SelectedCulture and Role are not updated.
            if (existing == null)
            {
                db.Users.Add(new UserModel
                {
                    Id = userModel.Id,
                    UserName = userModel.UserName,
                    FullName = userModel.FullName,
                    SelectedCulture = userModel.SelectedCulture,
                    Role = userModel.Role,
                    PublicKey = userModel.PublicKey
                });
            }
            else
            {
                existing.UserName = userModel.UserName;
                existing.FullName = userModel.FullName;
                existing.PublicKey = userModel.PublicKey ?? existing.PublicKey;
            }
            await db.SaveChangesAsync();
        }

        public async Task AddUserAsync(UserModel userModel, string privateKey)
        {
            await AddUserAsync(userModel);
            // The key is written only after the row is saved, using the user id as its name.
            await SecureStorage.SetAsync(userModel.Id.ToString(), privateKey);
        }

        public async Task UpdateUserAsync(UserModel userModel) => await AddUserAsync(userModel);

        public async Task DeleteUserAsync(Guid id)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // Deletes directly in the database; an unknown id deletes nothing and raises no error.
            await db.Users.Where(u => u.Id == id).ExecuteDeleteAsync();
        }

        public async Task UpdateSubscribtion(UserDTO userDto)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var user = await db.Users.Include(u => u.Subscription).FirstOrDefaultAsync(u => u.Id == userDto.Id);
            if (user == null)
                return;

            // A null subscription in the DTO removes the stored one. Otherwise the stored
            // subscription is created if missing and then has its fields overwritten.
            if (userDto.Subscription == null)
            {
                if (user.Subscription != null)
                    db.Subscriptions.Remove(user.Subscription);
            }
            else
            {
                // A new row with its key already set must be added explicitly, or EF takes it for an existing one.
                if (user.Subscription == null)
                    db.Subscriptions.Add(user.Subscription = new Subscription { Id = userDto.Subscription.Id, UserId = user.Id, Created = DateTime.UtcNow });
                // These assignments apply to both a new and an existing subscription; Created is
                // set only when the subscription is first made.
                user.Subscription.SubStatus = userDto.Subscription.SubStatus;
                user.Subscription.DeviceId = userDto.Subscription.DeviceId;
                user.Subscription.SubscribedOn = userDto.Subscription.SubscribedOn;
                user.Subscription.SubscribedUntil = userDto.Subscription.SubscribedUntil;
                user.Subscription.Updated = DateTime.UtcNow;
            }
            await db.SaveChangesAsync();
        }

        public async Task<UserProfileDTO?> LoadProfileAsync()
        {
            // Returns null when no user is signed in or the signed-in user has no local row.
            var user = UserSettings.Instance.CURRENT_USER_ID is Guid id ? await FindUserById(id) : null;
            return user == null ? null : new UserProfileDTO { Id = user.Id, FullName = user.FullName, AvatarBase64 = user.Avatar?.Base64Image };
        }

        public async Task UpdateProfileAsync(UserProfileDTO userProfile, Guid userId)
        {
            // Profile edits made on this device take the current time as the avatar's upload time.
            await SaveProfileAsync(userId, userProfile.FullName, userProfile.AvatarBase64, DateTime.UtcNow);
        }

        public async Task UpdateProfileFromServerAsync(UserProfileFullDTO profile)
        {
            // A null profile or a missing UserId does nothing.
            if (profile?.UserId is Guid userId)
                await SaveProfileAsync(userId, profile.FullName, profile.AvatarBase64, profile.UploadedAt);
        }

        private async Task SaveProfileAsync(Guid userId, string? fullName, string? avatarBase64, DateTime? uploadedAt)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // An unknown user is skipped without an error.
            var user = await db.Users.Include(u => u.Avatar).FirstOrDefaultAsync(u => u.Id == userId);
            if (user == null)
                return;

            // A blank full name or an empty avatar keeps the stored value, so neither can be
            // cleared here.
            if (!string.IsNullOrWhiteSpace(fullName))
                user.FullName = fullName;

            if (!string.IsNullOrEmpty(avatarBase64))
            {
                // An avatar row is created only when the user has none, and is then filled like an
                // existing one.
                user.Avatar ??= new UserAvatar { UserId = userId };
                user.Avatar.Base64Image = avatarBase64;
                user.Avatar.UploadedAt = uploadedAt;
            }
            await db.SaveChangesAsync();
        }

        public async Task<List<UserIdOnlyDTO>> GetAllUserIdsExceptCurrentAsync()
        {
            var currentUserId = UserSettings.Instance.CURRENT_USER_ID;
            await using var db = await _dbFactory.CreateDbContextAsync();
            return await db.Users.Where(u => u.Id != currentUserId).Select(u => new UserIdOnlyDTO { Id = u.Id }).ToListAsync();
        }
    }
}
