/*
 * Private chats and their messages in the local database: the counterpart of GroupChatManager.
 * A chat's private key lives in SecureStorage under the chat id; incoming messages are decrypted
 * with it. Outgoing messages are stored as Created (the sync re-sends those) and marked as being
 * sent until PrivateChatsApi unmarks them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Storage;
using Teldevik.Infrastructure;
using Terminus.BLL.Interfaces;
using Terminus.BLL.Interfaces.Encryption;
using Terminus.DAL;
using Terminus.DAL.Models.App.Enums;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;
using Terminus.Settings.Settings;

namespace Terminus.BLL.Managers
{
    /// <summary>
    /// Each method opens its own short-lived context from the factory and disposes it before
    /// returning, so no tracked state is shared between calls. Entities returned from AsNoTracking
    /// queries, or from a disposed context, are detached, and changing them writes nothing back.
    /// </summary>
    public class ChatManager : IChatManager
    {
        private readonly IDbContextFactory<AppDbContext> _dbFactory;
        private readonly IKeysManager _keysManager;
        private readonly ISlackLogger _slackLogger;
        private readonly IMessageEncryption _messageEncryption;
        /// <summary>
        /// This registry is told about each outgoing message right after its row is saved.
        /// </summary>
        private readonly ISyncPrivateMessageRegistry _syncPrivateMessageRegistry;

        public ChatManager(
            IDbContextFactory<AppDbContext> dbFactory,
            IKeysManager keysManager,
            ISlackLogger slackLogger,
            IMessageEncryption messageEncryption,
            ISyncPrivateMessageRegistry syncPrivateMessageRegistry)
        {
            _dbFactory = dbFactory;
            _keysManager = keysManager;
            _slackLogger = slackLogger;
            _messageEncryption = messageEncryption;
            _syncPrivateMessageRegistry = syncPrivateMessageRegistry;
        }

        // ---------- CHATS ----------

        public async Task<TeldevikResult<PrivateChat>> CreateChatAsync(string privateKeyA, string publicKeyA, UserModel targetUser)
        {
            try
            {
                // The recipient that FindOrAddUserAsync may add and the new chat go out in one
                // SaveChanges, so an unknown recipient gets a local user row only if the chat row
                // is stored too.
                await using var db = await _dbFactory.CreateDbContextAsync();
                var currentUserId = UserSettings.Instance.CURRENT_USER_ID;

                var chat = new PrivateChat
                {
                    Id = Guid.NewGuid(),
                    RealInitiatorId = currentUserId,
                    Initiator = currentUserId == null ? null : await db.Users.FindAsync(currentUserId.Value),
                    RealRecipientId = targetUser.Id,
                    Recipient = await FindOrAddUserAsync(db, targetUser),
                    InitiatorPublicKey = publicKeyA,
                    InitiatorInteractionDeviceId = UserSettings.Instance.DEVICE_ID,
                    ChatOwnerId = currentUserId,
                    ChatStatus = ChatStatus.Created,
                    StateStatus = StateStatus.Created,
                    CreatedAt = DateTime.UtcNow
                };

                await db.PrivateChats.AddAsync(chat);
                await db.SaveChangesAsync();

                // The key is written only after the row is saved, so a failed save leaves no key
                // behind. If this write throws, the chat row already exists but the caller still
                // gets the error result.
                await SecureStorage.SetAsync(chat.Id.ToString(), privateKeyA);

                return new TeldevikResult<PrivateChat>(chat);
            }
            catch (Exception ex)
            {
                // The log call is not awaited, so the error result is returned without waiting for
                // logging to finish.
                _ = _slackLogger.LogAsync($"Error creating chat: {ex.Message}.");
                return new TeldevikResult<PrivateChat>(ex);
            }
        }

        // A chat the server knows and this device does not: stored as it came, with its users.
        public async Task CreateChatFromInviteAsync(PrivateChat model)
        {
            if (model == null)
                throw new ArgumentNullException(nameof(model), "The chat model cannot be null.");

            await using var db = await _dbFactory.CreateDbContextAsync();
            // A chat id that is already stored is ignored, so repeated invites or sync passes do
            // not create duplicates.
            if (await db.PrivateChats.AnyAsync(c => c.Id == model.Id))
                return;

            // Only the listed fields are copied, so any messages on the model are not stored here.
            // No private key is written either, which leaves AddIncomingMessageAsync unable to
            // decrypt for this chat until a key is set.
            await db.PrivateChats.AddAsync(new PrivateChat
            {
                Id = model.Id,
                RealInitiatorId = model.RealInitiatorId,
                Initiator = model.Initiator == null ? null : await FindOrAddUserAsync(db, model.Initiator),
                RealRecipientId = model.RealRecipientId,
                Recipient = model.Recipient == null ? null : await FindOrAddUserAsync(db, model.Recipient),
                InitiatorPublicKey = model.InitiatorPublicKey,
                RecipientPublicKey = model.RecipientPublicKey,
                InitiatorInteractionDeviceId = model.InitiatorInteractionDeviceId,
                RecipientInteractionDeviceId = model.RecipientInteractionDeviceId,
                ChatOwnerId = model.ChatOwnerId,
                ChatStatus = model.ChatStatus,
                StateStatus = StateStatus.Synced,
                CreatedAt = model.CreatedAt,
                UpdatedAt = model.UpdatedAt
            });
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Offline creation is handled the same way as an invite: a stored id is skipped, and
        /// anything else is stored as Synced.
        /// </summary>
        public Task CreateChatOfflineAsync(PrivateChat model) => CreateChatFromInviteAsync(model);

        /// <summary>
        /// FindAsync checks entities already tracked by the context before the database, so a user
        /// added earlier in the same context is found again and not added twice. An added user
        /// stays in the change tracker until the caller saves. Only the id, user name, full name
        /// and public key are copied.
        /// </summary>
        private static async Task<UserModel> FindOrAddUserAsync(AppDbContext db, UserModel user)
        {
            var existing = await db.Users.FindAsync(user.Id);
            if (existing != null)
                return existing;

            var added = new UserModel { Id = user.Id, UserName = user.UserName, FullName = user.FullName, PublicKey = user.PublicKey };
            await db.Users.AddAsync(added);
            return added;
        }

        public async Task<TeldevikResult> CheckIfExists(string UserName)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // The query runs over every stored chat, not just those returned by MyChats, and
            // matches the name on either side. A match gives a success result; no match gives an
            // error result that carries the message.
            var exists = await db.PrivateChats.AnyAsync(c => c.Initiator!.UserName == UserName || c.Recipient!.UserName == UserName);
            return exists ? new TeldevikResult() : new TeldevikResult($"No chat with {UserName}");
        }

        public async Task AcceptChatAsync(PrivateChat model, string privateKeyA)
        {
            // If the status change throws, for example because the chat is not stored, the private
            // key is never written.
            await ChangeChatStatusAsync(model);
            await SecureStorage.SetAsync(model.Id.ToString(), privateKeyA);
        }

        // The server's copy of the chat: its status and the keys and devices that accepting adds.
        public async Task ChangeChatStatusAsync(PrivateChat model, bool afterSend = false)
        {
            if (model == null)
                throw new ArgumentNullException(nameof(model), "The chat model cannot be null.");

            await using var db = await _dbFactory.CreateDbContextAsync();
            var existingChat = await db.PrivateChats.FindAsync(model.Id)
                ?? throw new Exception($"Chat with Id {model.Id} not found.");

            // ChatStatus is always overwritten. An empty RecipientPublicKey or a null device id
            // keeps the stored value, so a partial model cannot clear them.
            existingChat.ChatStatus = model.ChatStatus;
            existingChat.UpdatedAt = DateTime.UtcNow;
            if (!string.IsNullOrEmpty(model.RecipientPublicKey))
                existingChat.RecipientPublicKey = model.RecipientPublicKey;
            existingChat.RecipientInteractionDeviceId = model.RecipientInteractionDeviceId ?? existingChat.RecipientInteractionDeviceId;
            // StateStatus changes only when afterSend is true. Otherwise a chat in Created stays
            // there and is picked up by the sync again.
            if (afterSend)
                existingChat.StateStatus = StateStatus.Synced;

            await db.SaveChangesAsync();
        }

        /// <summary>
        /// An update goes through the same path with afterSend false, so it never changes
        /// StateStatus.
        /// </summary>
        public Task UpdateChatAsync(PrivateChat model) => ChangeChatStatusAsync(model);

        public async Task<ChatStatus> ChangeChatStatusAsync(Guid chatId, ChatStatus status)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var chat = await db.PrivateChats.FindAsync(chatId)
                ?? throw new Exception($"Chat with Id {chatId} not found.");

            var previousChatStatus = chat.ChatStatus;
            chat.ChatStatus = status;
            chat.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();

            // Gives back the status that was in place before this call, not the new one.
            return previousChatStatus;
        }

        public async Task ChangeUpdatedChat(string chatId, bool UpdatedChat)
        {
            try
            {
                await using var db = await _dbFactory.CreateDbContextAsync();
                var id = Guid.Parse(chatId);
                // ExecuteUpdateAsync writes the column directly without loading the chat. An
                // unknown id updates no rows and no error is raised, while a chatId that is not a
                // Guid makes Guid.Parse throw, and that is only logged.
                await db.PrivateChats.Where(c => c.Id == id).ExecuteUpdateAsync(s => s.SetProperty(c => c.UpdatedChat, UpdatedChat));
            }
            catch (Exception ex)
            {
                _ = _slackLogger.LogAsync("An error occurred while changing UpdatedChat status: " + ex.Message);
            }
        }

        private IQueryable<PrivateChat> MyChats(AppDbContext db)
        {
            var currentUserId = UserSettings.Instance.CURRENT_USER_ID;
            // Filters on the stored id columns rather than the navigation properties, so chats
            // whose user rows are missing still match.
            return db.PrivateChats.Where(c => c.RealInitiatorId == currentUserId || c.RealRecipientId == currentUserId);
        }

        public async Task<List<PrivateChat>> GetChatsAsync()
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // Loads every message of every chat together with both participants.
            return await MyChats(db)
                .Include(c => c.Messages)
                .Include(c => c.Initiator)
                .Include(c => c.Recipient)
                .AsNoTracking()
                .ToListAsync();
        }

        public async Task<List<Guid>> GetChatsIdsAsync()
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            return await MyChats(db).Select(c => c.Id).ToListAsync();
        }

        public async Task<List<PrivateChat>> GetChatBySearch(string SearchQuery)
        {
            var currentUserId = UserSettings.Instance.CURRENT_USER_ID;
            // Loads every chat of the current user, then filters in memory. A chat is kept when
            // GetOtherParticipant returns a user whose user name or full name contains the query,
            // ignoring case. Chats where it returns null are dropped.
            return (await GetChatsAsync())
                .Where(c => c.GetOtherParticipant(currentUserId) is { } other
                            && ((other.UserName?.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase) ?? false)
                                || (other.FullName?.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase) ?? false)))
                .ToList();
        }

        public async Task<PrivateChat?> GetChatAsync(Guid chatId)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // Looks up by id alone, with no check that the current user belongs to the chat;
            // messages are not loaded.
            return await db.PrivateChats
                .Include(c => c.Initiator)
                .Include(c => c.Recipient)
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == chatId);
        }

        public async Task<PrivateChat?> GetChatForPageAsync(Guid chatId)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // The same lookup as GetChatAsync, plus both users' avatars.
            return await db.PrivateChats
                .Include(c => c.Initiator).ThenInclude(u => u!.Avatar)
                .Include(c => c.Recipient).ThenInclude(u => u!.Avatar)
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == chatId);
        }

        public async Task SyncLocalStateToSyncedAsync(List<PrivateChatDTO> chats)
        {
            // A null or empty list returns before a context is even opened.
            if (chats == null || chats.Count == 0) return;

            await using var db = await _dbFactory.CreateDbContextAsync();
            foreach (var dtoChat in chats)
            {
                var dbChat = await db.PrivateChats.Include(c => c.Messages).FirstOrDefaultAsync(c => c.Id == dtoChat.Id);
                // Chats the server reports that are not stored locally are skipped, not created.
                if (dbChat == null) continue;

                // Only Created moves to Synced, and any other state is left alone. For example, a
                // chat in Created that holds messages A (Created) and B (Created) gets a DTO
                // listing only A: the chat and A become Synced, while B stays Created and is sent
                // again.
                if (dbChat.StateStatus == StateStatus.Created)
                    dbChat.StateStatus = StateStatus.Synced;

                // Assumes dtoChat.Messages is never null.
                foreach (var dbMsg in dbChat.Messages!.Where(m => dtoChat.Messages.Any(d => d.Id == m.Id)))
                {
                    if (dbMsg.StateStatus == StateStatus.Created)
                        dbMsg.StateStatus = StateStatus.Synced;
                }
            }
            // A single save at the end, so a failure stores none of the changes from any chat.
            await db.SaveChangesAsync();
        }

        public async Task<PrivateChat?> DeletePrivateChat(Guid chatId)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // Read without tracking so this copy survives the bulk deletes below and can be
            // returned.
            var chat = await db.PrivateChats.AsNoTracking().FirstOrDefaultAsync(c => c.Id == chatId);
            if (chat == null)
                return null;

            // Attachments go first, then messages, then the chat, so no row is removed while
            // another still points at it. The transaction makes the three deletes succeed or fail
            // together.
            await using var tx = await db.Database.BeginTransactionAsync();
            await db.PrivateMessageAttachments.Where(a => a.Message!.ChatId == chatId).ExecuteDeleteAsync();
            await db.PrivateMessages.Where(m => m.ChatId == chatId).ExecuteDeleteAsync();
            await db.PrivateChats.Where(c => c.Id == chatId).ExecuteDeleteAsync();
            await tx.CommitAsync();

            // The returned chat is detached and carries an empty message list, matching the
            // now-empty database.
            chat.Messages = new();
            return chat;
        }

        public async Task<PrivateChat?> DeletePrivateChatMessages(Guid chatId)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var chat = await db.PrivateChats.AsNoTracking().FirstOrDefaultAsync(c => c.Id == chatId);
            if (chat == null)
                return null;

            // These two deletes run without a transaction, each committing on its own, and the
            // chat row is kept.
            await db.PrivateMessageAttachments.Where(a => a.Message!.ChatId == chatId).ExecuteDeleteAsync();
            await db.PrivateMessages.Where(m => m.ChatId == chatId).ExecuteDeleteAsync();

            chat.Messages = new();
            return chat;
        }

        public async Task<PrivateMessage?> DeletePrivateChatMessage(Guid chatId, Guid messageId)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // The message must belong to chatId, so a valid message id under another chat returns
            // null.
            var message = await db.PrivateMessages.Include(m => m.Attachment)
                .FirstOrDefaultAsync(m => m.ChatId == chatId && m.Id == messageId);
            if (message == null)
                return null;

            // The attachment is removed explicitly along with its message in the same save.
            if (message.Attachment != null)
                db.PrivateMessageAttachments.Remove(message.Attachment);
            db.PrivateMessages.Remove(message);
            await db.SaveChangesAsync();

            // After the save the returned message is no longer tracked; it still holds its values
            // and its attachment.
            return message;
        }

        // Chats and users are keyed by Guid; nothing calls these int-keyed members.
        public Task DeleteChatAsync(int chatId) => throw new NotSupportedException();
        public Task AddUserToChatAsync(int chatId, int userId) => throw new NotSupportedException();
        public Task RemoveUserFromChatAsync(int chatId, int userId) => throw new NotSupportedException();

        // ---------- MESSAGES ----------

        // A message from the other side, decrypted with this chat's private key.
        public async Task CreateMessageAsync(PrivateMessage model)
        {
            if (model == null)
                throw new ArgumentNullException(nameof(model), "The message model cannot be null.");

            await using var db = await _dbFactory.CreateDbContextAsync();
            // Errors from the lookup or decryption are not caught here and reach the caller.
            await AddIncomingMessageAsync(db, model);
            await db.SaveChangesAsync();
        }

        // Messages fetched by the sync; those already stored are skipped, and one that fails is
        // logged without stopping the others.
        public async Task UpdateMessagesAsync(List<PrivateMessage> messages)
        {
            if (messages == null || messages.Count == 0) return;

            await using var db = await _dbFactory.CreateDbContextAsync();
            foreach (var message in messages)
            {
                try
                {
                    // Checks the database, not the change tracker, for an existing id.
                    if (!await db.PrivateMessages.AnyAsync(m => m.Id == message.Id))
                        await AddIncomingMessageAsync(db, message);
                }
                catch (Exception ex)
                {
                    // A failure is thrown before the message is added to the context, so nothing
                    // of it is saved and the loop moves on.
                    _ = _slackLogger.LogAsync("An error occurred while updating the chat: " + ex.Message);
                }
            }
            // This save is outside the try, so an error here reaches the caller and none of the
            // batch is stored.
            await db.SaveChangesAsync();
        }

        private async Task AddIncomingMessageAsync(AppDbContext db, PrivateMessage model)
        {
            // The chat is tracked so the UpdatedChat change below is stored by the caller's save.
            var chat = await db.PrivateChats.FindAsync(model.ChatId)
                ?? throw new Exception($"Chat with Id {model.ChatId} not found.");

            // The key is read from SecureStorage using the chat id as its name. A chat without a
            // stored key fails with InvalidOperationException before anything is added.
            var privateKey = await SecureStorage.GetAsync(model.ChatId.ToString()!)
                ?? throw new InvalidOperationException($"Private key not found for ChatId {model.ChatId}");

            var newMessage = new PrivateMessage
            {
                Id = model.Id,
                ChatId = model.ChatId,
                RealSenderId = model.RealSenderId,
                Sender = model.RealSenderId == null ? null : await db.Users.FindAsync(model.RealSenderId.Value),
                Message = await _messageEncryption.DecryptMessageWithPrivateKey(privateKey, model.EncryptedMessage),
                EncryptedMessage = model.EncryptedMessage,
                StateStatus = model.StateStatus,
                SentAt = model.SentAt
            };

            if (model.Attachment != null)
            {
                newMessage.Attachment = new PrivateMessageAttachment
                {
                    Id = model.Attachment.Id != Guid.Empty ? model.Attachment.Id : Guid.NewGuid(),
                    MessageId = newMessage.Id,
                    EncryptedFileUrl = model.Attachment.EncryptedFileUrl,
                    EncryptedFileKey = model.Attachment.EncryptedFileKey,
                    EncryptedFileIV = model.Attachment.EncryptedFileIV,
                    ThumbnailBase64 = model.Attachment.ThumbnailBase64,
                    FileName = model.Attachment.FileName,
                    FileType = model.Attachment.FileType,
                    FileSize = model.Attachment.FileSize,
                    FileHash = model.Attachment.FileHash
                };
            }

            await db.PrivateMessages.AddAsync(newMessage);

            // Sets UpdatedChat only when this chat is not the one currently open, as recorded by
            // NavigationSettings.CURRENT_CHAT_ID. The flag is saved together with the message.
            if (NavigationSettings.Instance.CURRENT_CHAT_ID != model.ChatId)
                chat.UpdatedChat = true;
        }

        public Task<TeldevikResult<PrivateMessage>> CreateMessageSenderAsync(string message, Guid chatId, string encryptedMessage)
        {
            // With all attachment arguments null, no attachment is created.
            return CreateMessageWithFileSenderAsync(message, chatId, encryptedMessage, null, null, null, null);
        }

        public async Task<TeldevikResult<PrivateMessage>> CreateMessageWithFileSenderAsync(
            string message,
            Guid chatId,
            string encryptedMessage,
            string? attachedFilePath,
            string? attachedFileMime,
            string? attachedFileName,
            string? attachedThumbnail)
        {
            try
            {
                await using var db = await _dbFactory.CreateDbContextAsync();
                var currentUserId = UserSettings.Instance.CURRENT_USER_ID;

                // Stored as Created with the plaintext and ciphertext supplied by the caller, so
                // the sync sends it if nothing else does.
                var newMessage = new PrivateMessage
                {
                    Id = Guid.NewGuid(),
                    ChatId = chatId,
                    RealSenderId = currentUserId,
                    Sender = currentUserId == null ? null : await db.Users.FindAsync(currentUserId.Value),
                    Message = message,
                    EncryptedMessage = encryptedMessage,
                    StateStatus = StateStatus.Created,
                    SentAt = DateTime.UtcNow
                };

                // An attachment is created only when the path, MIME type and name are all
                // non-empty; the thumbnail is optional. If any of the three is missing, the
                // message is stored without an attachment.
                if (!string.IsNullOrEmpty(attachedFilePath) && !string.IsNullOrEmpty(attachedFileMime) && !string.IsNullOrEmpty(attachedFileName))
                {
                    newMessage.Attachment = new PrivateMessageAttachment
                    {
                        Id = Guid.NewGuid(),
                        MessageId = newMessage.Id,
                        FileName = attachedFileName,
                        FileType = attachedFileMime,
                        EncryptedFileIV = string.Empty,
                        LocalFilePath = attachedFilePath,
                        ThumbnailBase64 = attachedThumbnail
                    };
                }

                await db.PrivateMessages.AddAsync(newMessage);
                await db.SaveChangesAsync();

                // Marked only after a successful save, so a message whose save threw is never
                // marked.
                _syncPrivateMessageRegistry.MarkAsProcessing(newMessage.Id);

                return new TeldevikResult<PrivateMessage>(newMessage);
            }
            catch (Exception ex)
            {
                _ = _slackLogger.LogAsync("An error occurred while creating the message: " + ex.Message);
                return new TeldevikResult<PrivateMessage>(ex);
            }
        }

        public async Task ChangeMessageStateStatusAsync(Guid chatMessageId, StateStatus newStatus)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // An id with no stored message throws ArgumentNullException.
            var model = await db.PrivateMessages.FirstOrDefaultAsync(x => x.Id == chatMessageId)
                ?? throw new ArgumentNullException("message", "The message model cannot be null.");

            model.StateStatus = newStatus;
            await db.SaveChangesAsync();
        }

        public async Task<List<PrivateMessage>> GetMessagesAsync(Guid chatId)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // Every message in the chat, oldest first, with sender and attachment.
            return await db.PrivateMessages
                .Include(x => x.Sender)
                .Include(x => x.Attachment)
                .Where(x => x.ChatId == chatId)
                .OrderBy(x => x.SentAt)
                .AsNoTracking()
                .ToListAsync();
        }

        // The newest page first (skip counts back from the end), returned oldest first.
        public async Task<List<PrivateMessage>> GetMessagesAsync(Guid chatId, int skip, int take)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var messages = await db.PrivateMessages
                .Include(x => x.Sender)
                .Include(x => x.Attachment)
                .Where(x => x.ChatId == chatId)
                .OrderByDescending(x => x.SentAt)
                .Skip(skip)
                .Take(take)
                .AsNoTracking()
                .ToListAsync();

            // For example, with ten messages sent at times 1 to 10, skip 0 and take 3 gives 8, 9,
            // 10, and skip 3 and take 3 gives 5, 6, 7. Each page is reordered so it runs oldest
            // first.
            return messages.OrderBy(m => m.SentAt).ToList();
        }

        public async Task<List<PrivateMessage>> GetMessagesAfterInclusiveAsync(Guid chatId, DateTime lastSentAt, Guid lastMessageId, int take = 100)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            return await db.PrivateMessages
                .Include(x => x.Attachment)
                .Include(x => x.Sender)
                .Where(x => x.ChatId == chatId
                            && (x.SentAt > lastSentAt || (x.SentAt == lastSentAt && x.Id != lastMessageId)))
                .OrderBy(x => x.SentAt)
                .ThenBy(x => x.Id)
                .Take(take)
                .AsNoTracking()
                .ToListAsync();
        }

        // ---------- ATTACHMENTS ----------

        public async Task<TeldevikResult<PrivateMessageAttachment>> UpdateAttachment(Guid attachmentId, string url, string aesKey, string iv)
        {
            try
            {
                await using var db = await _dbFactory.CreateDbContextAsync();
                var attachment = await db.PrivateMessageAttachments.FindAsync(attachmentId)
                    ?? throw new Exception("Attachment not found");

                // All three values are overwritten, with no checks for empty values.
                attachment.EncryptedFileUrl = url;
                attachment.EncryptedFileKey = aesKey;
                attachment.EncryptedFileIV = iv;
                await db.SaveChangesAsync();

                // The path is cleared only after the save, so only the returned object loses it;
                // the stored row keeps its LocalFilePath.
                attachment.LocalFilePath = null;
                return new TeldevikResult<PrivateMessageAttachment>(attachment);
            }
            catch (Exception ex)
            {
                // Unlike the other error paths, the log call is awaited here before the error
                // result is returned.
                await _slackLogger.LogAsync("An error occurred while updating the attachment: " + ex.Message);
                return new TeldevikResult<PrivateMessageAttachment>(ex);
            }
        }

        // Fills in the fields the given attachment carries; empty ones keep the stored values.
        public async Task<TeldevikResult<PrivateMessageAttachment>> UpdateAttachment(PrivateMessageAttachment attachment)
        {
            try
            {
                await using var db = await _dbFactory.CreateDbContextAsync();
                var existing = await db.PrivateMessageAttachments.FindAsync(attachment.Id)
                    ?? throw new Exception($"Attachment {attachment.Id} not found");

                // Whitespace counts as empty, so these checks cannot be used to clear a field.
                // FileSize is copied only when it has a value.
                if (!string.IsNullOrWhiteSpace(attachment.EncryptedFileUrl)) existing.EncryptedFileUrl = attachment.EncryptedFileUrl;
                if (!string.IsNullOrWhiteSpace(attachment.EncryptedFileKey)) existing.EncryptedFileKey = attachment.EncryptedFileKey;
                if (!string.IsNullOrWhiteSpace(attachment.EncryptedFileIV)) existing.EncryptedFileIV = attachment.EncryptedFileIV;
                if (!string.IsNullOrWhiteSpace(attachment.FileName)) existing.FileName = attachment.FileName;
                if (!string.IsNullOrWhiteSpace(attachment.FileType)) existing.FileType = attachment.FileType;
                if (attachment.FileSize.HasValue) existing.FileSize = attachment.FileSize;
                if (!string.IsNullOrWhiteSpace(attachment.FileHash)) existing.FileHash = attachment.FileHash;
                if (!string.IsNullOrWhiteSpace(attachment.ThumbnailBase64)) existing.ThumbnailBase64 = attachment.ThumbnailBase64;
                if (!string.IsNullOrWhiteSpace(attachment.LocalFilePath)) existing.LocalFilePath = attachment.LocalFilePath;

                await db.SaveChangesAsync();
                return new TeldevikResult<PrivateMessageAttachment>(existing);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("An error occurred while updating the attachment: " + ex.Message);
                return new TeldevikResult<PrivateMessageAttachment>(ex);
            }
        }
    }
}
