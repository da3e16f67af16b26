/*
 * Stores and queries group chat invitations in the local database through EF Core, opening a fresh
 * context from the injected factory in every method so no context is shared between calls. One
 * create overload copies a given invite and links it to known users. The other builds an outgoing
 * invite by encrypting the chat's private key, read from MAUI secure storage, with the recipient's
 * public key. The two status methods change one field on an existing row and fall back to the
 * copying overload when the id is unknown. Queries filter on the current user id from the settings
 * singleton and return untracked entities.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Storage;
using Terminus.BLL.Interfaces;
using Terminus.BLL.Interfaces.Encryption;
using Terminus.DAL;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;
using Teldevik.Infrastructure;

namespace Terminus.BLL.Services.GroupChatInvitesServices
{
    public class GroupChatInvitesManager : IGroupChatInvitesManager
    {
        private readonly IDbContextFactory<AppDbContext> _dbFactory;
        private readonly ISlackLogger _slackLogger;
        private readonly IMessageEncryption _messageEncryption;

        public GroupChatInvitesManager(
            IDbContextFactory<AppDbContext> dbFactory,
            ISlackLogger slackLogger,
            IMessageEncryption messageEncryption)
        {
            _dbFactory = dbFactory;
            _slackLogger = slackLogger;
            _messageEncryption = messageEncryption;
        }

        /// <summary>
        /// Copies the given invite into a new entity instead of adding the caller's object, keeping
        /// the caller's Id. Only the listed fields and the two navigations reach the saved row.
        /// Errors are logged and rethrown, not turned into a failed result.
        /// </summary>
        public async Task<TeldevikResult<GroupChatInvite>> CreateChatInviteAsync(GroupChatInvite model)
        {
            using var _dbContext = await _dbFactory.CreateDbContextAsync();
            try
            {
                GroupChatInvite newInvite = new GroupChatInvite
                {
                    Id = model.Id,
                    ChatId = model.ChatId,
                    RealInviterId = model.RealInviterId,
                    RealRecipientId = model.RealRecipientId,
                    ChatName = model.ChatName,
                    EncryptedAesKey = model.EncryptedAesKey,
                    EncryptedPrivateKey = model.EncryptedPrivateKey,
                    Status = model.Status,
                    StateStatus = model.StateStatus,
                };

                // Prefers the user row found in this context. Only when no row has that id is the
                // model's own Inviter used, which may itself be null.
                if (model.RealInviterId.HasValue)
                {
                    var user = await _dbContext.Users
                        .FindAsync(model.RealInviterId.Value);

                    newInvite.Inviter = user ?? model.Inviter;
                }
                // Same lookup for the recipient side, so an invite whose recipient id is null
                // keeps no Recipient navigation at all.
                if (model.RealRecipientId.HasValue)
                {
                    var user = await _dbContext.Users
                        .FindAsync(model.RealRecipientId.Value);

                    newInvite.Recipient = user ?? model.Recipient;
                }

                // Nothing is written until this save, which inserts the invite together with
                // whatever its navigations bring into the context.
                await _dbContext.GroupChatInvites.AddAsync(newInvite);
                await _dbContext.SaveChangesAsync();

                return new TeldevikResult<GroupChatInvite>(newInvite);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync($"Error creating chat: {ex.Message }.");
                throw;
            }
        }

        /// <summary>
        /// Creates an invite from the current user to the recipient. A missing chat or missing key
        /// returns a failed result rather than throwing. Database and encryption errors are logged
        /// and rethrown.
        /// </summary>
        public async Task<TeldevikResult<GroupChatInvite>> CreateChatInviteAsync(Guid chatId, UserModel recipient)
        {
            try
            {
                using var _dbContext = await _dbFactory.CreateDbContextAsync();

                // A chat that exists but does not list the current user as a participant also ends
                // up as "Chat not found".
                var chat = await _dbContext.GroupChats
                    .Include(x => x.Participants)
                    .FirstOrDefaultAsync(chat => chat.Participants.Any(x => x.RealUserId == Settings.Settings.UserSettings.Instance.CURRENT_USER_ID)
                                                && chat.Id == chatId);

                if (chat == null)
                    return new TeldevikResult<GroupChatInvite>("Chat not found");

                // The chat's private key is stored under the chat id's string form; a null or
                // empty value counts as missing.
                var privatKey = await SecureStorage.GetAsync(chatId.ToString());
                if (string.IsNullOrEmpty(privatKey))
                    return new TeldevikResult<GroupChatInvite>("Chat privat Key not found");

                // Encryption runs before any entity is added, so a failure here leaves the
                // database untouched.
                var (aesKey, privateKey) = await _messageEncryption
                    .HybridEncryptMessage(recipient.PublicKey, privatKey);

                var user = await _dbContext.Users
                   .FirstOrDefaultAsync(x => x.Id == recipient.Id);

                // An unknown recipient is queued as a new local user with only these five fields,
                // so the user row and the invite are inserted by the same SaveChangesAsync.
                if (user == null)
                {
                    UserModel recipientModel = new UserModel
                    {
                        Id = recipient.Id,
                        FullName = recipient.FullName,
                        UserName = recipient.UserName,
                        SelectedCulture = recipient.SelectedCulture,
                        PublicKey = recipient.PublicKey
                    };
                    await _dbContext.Users.AddAsync(recipientModel);
                }

                // Status is left at its default. StateStatus Pending is the value that
                // SyncLocalStateToSyncedAsync later turns into Synced.
                GroupChatInvite groupChatInvite = new()
                {
                    ChatId = chatId,
                    RealInviterId = Settings.Settings.UserSettings.Instance.CURRENT_USER_ID,
                    RealRecipientId = recipient.Id,
                    ChatName = chat.Name,
                    EncryptedAesKey = aesKey,
                    EncryptedPrivateKey = privateKey,                
                    StateStatus = Terminus.DAL.Models.App.Enums.StateStatus.Pending,
                };

                await _dbContext.GroupChatInvites.AddAsync(groupChatInvite);
                await _dbContext.SaveChangesAsync();

                return new TeldevikResult<GroupChatInvite>(groupChatInvite);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync($"Error creating chat Invite: {ex.Message }.");
                throw;
            }
        }

        /// <summary>
        /// Looks up the stored invite by the model's Id and copies only Status onto it, ignoring
        /// the model's other fields. When no row has that Id, the whole model is inserted through
        /// the copying overload instead.
        /// </summary>
        public async Task<TeldevikResult<GroupChatInvite>> ChangeChatInviteStatusAsync(GroupChatInvite model)
        {
            using var _dbContext = await _dbFactory.CreateDbContextAsync();

            if (model == null)
            {
                throw new ArgumentNullException(nameof(model), "The chat model cannot be null.");
            }
            try
            {
                GroupChatInvite? existingInvite = await _dbContext.GroupChatInvites.FindAsync(model.Id);

                if (existingInvite == null)
                {
                    return await CreateChatInviteAsync(model);
                }

                existingInvite.Status = model.Status;

                // The entity is already tracked from FindAsync. Update marks all of its properties
                // modified, so every column is written back, not just Status.
                _dbContext.GroupChatInvites.Update(existingInvite);
                await _dbContext.SaveChangesAsync();

                return new TeldevikResult<GroupChatInvite>(existingInvite);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("An error occurred while creating the chat: " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Same flow as ChangeChatInviteStatusAsync, but only StateStatus is copied. For example, a
        /// model whose StateStatus is Synced and whose Id matches leaves Status and the keys
        /// unchanged.
        /// </summary>
        public async Task<TeldevikResult<GroupChatInvite>> ChangeChatInviteStateStatusAsync(GroupChatInvite model)
        {
            using var _dbContext = await _dbFactory.CreateDbContextAsync();

            if (model == null)
            {
                throw new ArgumentNullException(nameof(model), "The chat model cannot be null.");
            }
            try
            {
                GroupChatInvite? existingInvite = await _dbContext.GroupChatInvites.FindAsync(model.Id);

                if (existingInvite == null)
                {
                    return await CreateChatInviteAsync(model);
                }

                existingInvite.StateStatus = model.StateStatus;

                _dbContext.GroupChatInvites.Update(existingInvite);
                await _dbContext.SaveChangesAsync();

                return new TeldevikResult<GroupChatInvite>(existingInvite);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("An error occurred while creating the chat: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Filters on Status, the invite answer, not on StateStatus, the sync flag. It returns only
        /// invites addressed to the current user that are still Pending.
        /// </summary>
        public async Task<List<GroupChatInvite>> GetPendingChatsInvitesAsync()
        {
            using var _dbContext = await _dbFactory.CreateDbContextAsync();
            return await _dbContext.GroupChatInvites
                .Where(x => x.RealRecipientId == Settings.Settings.UserSettings.Instance.CURRENT_USER_ID)
                .Where(x => x.Status == DAL.Models.DataBaseModels.Enums.InviteStatus.Pending)
                .AsNoTracking()
                .ToListAsync();
        }
        /// <summary>
        /// Includes invites the current user sent as well as received, in any Status.
        /// </summary>
        public async Task<List<GroupChatInvite>> GetChatsInvitesAsync()
        {
            using var _dbContext = await _dbFactory.CreateDbContextAsync();
            return await _dbContext.GroupChatInvites
                .Where(x => x.RealRecipientId == Settings.Settings.UserSettings.Instance.CURRENT_USER_ID
                            || x.RealInviterId == Settings.Settings.UserSettings.Instance.CURRENT_USER_ID)
                .AsNoTracking()
                .ToListAsync();
        }
        /// <summary>
        /// A null or empty list returns before any lookup. Each invite is found by Id with one
        /// FindAsync per item, and only local rows still at StateStatus Pending become Synced.
        /// Missing rows or rows in another state are skipped, and every change is saved in one call
        /// at the end.
        /// </summary>
        public async Task SyncLocalStateToSyncedAsync(List<GroupChatInvite> invites)
        {
            using var _dbContext = await _dbFactory.CreateDbContextAsync();

            if (invites == null || invites.Count == 0)
                return;

            foreach (var invite in invites)
            {
                var localInvite = await _dbContext.GroupChatInvites.FindAsync(invite.Id);
                if (localInvite != null && localInvite.StateStatus == DAL.Models.App.Enums.StateStatus.Pending)
                {
                    localInvite.StateStatus = DAL.Models.App.Enums.StateStatus.Synced;
                    _dbContext.GroupChatInvites.Update(localInvite);
                }
            }

            await _dbContext.SaveChangesAsync();
        }
        /// <summary>
        /// Returns null when the id is unknown, when it belongs to another recipient, or when its
        /// Status is no longer Pending.
        /// </summary>
        public async Task<GroupChatInvite> FindPendingChatInviteById(Guid inviteId)
        {
            using var dbContext = await _dbFactory.CreateDbContextAsync();

            return await dbContext.GroupChatInvites
                .Where(x => x.RealRecipientId == Settings.Settings.UserSettings.Instance.CURRENT_USER_ID)
                .Where(x => x.Status == DAL.Models.DataBaseModels.Enums.InviteStatus.Pending)
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == inviteId);
        }
    }
}
