/*
 * Keeps group chats, their messages, participants, invites and file attachments in the local
 * database, and creates a new AppDbContext from the factory for every call, so no context or
 * tracked entity is shared between methods. Incoming messages are decrypted with the chat's
 * private key. The chat-creation and accept methods write that key to SecureStorage under the chat
 * Id string. A chat that gets new messages while it is not the open chat is flagged through
 * ChangeUpdatedChat. Outgoing messages are saved as StateStatus.Local and registered with the sync
 * registry, and SyncLocalStateToSyncedAsync later moves listed chats and messages from Local to
 * Synced. Failures are sent to the injected logger and then either rethrown, often as a generic
 * Exception, or returned as a failed TeldevikResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Storage;
using Terminus.DAL;
using Terminus.DAL.Models.App.Enums;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;
using Terminus.BLL.Interfaces;
using Terminus.BLL.Interfaces.Encryption;
using Terminus.Settings.Settings;
using Teldevik.Infrastructure;

namespace Terminus.BLL.Services.GroupChatManagerService
{
    /// <summary>
    /// Holds no state besides the injected services. The current user and the open chat are read
    /// from the UserSettings and NavigationSettings singletons each time a method runs.
    /// </summary>
    public class GroupChatManager : IGroupChatManager
    {
        /// <summary>
        /// Each method builds a short-lived context from this factory and disposes it with await
        /// using when it returns, so entities returned to callers are detached.
        /// </summary>
        private readonly IDbContextFactory<AppDbContext> _dbFactory;
        private readonly IKeysManager _keysManager;
        private readonly ISlackLogger _slackLogger;
        /// <summary>
        /// Decrypts EncryptedMessage with the chat's private key in CreateMessageAsync and
        /// UpdateMessagesAsync.
        /// </summary>
        private readonly IMessageEncryption _messageEncryption;
        /// <summary>
        /// The two sender methods call MarkAsProcessing on it with each new message Id, but only
        /// after that message has been saved.
        /// </summary>
        private readonly ISyncGroupMessageRegistry _syncGroupMessageRegistry;

        /// <summary>
        /// Only stores references to the services; no database or storage work happens until a
        /// method runs.
        /// </summary>
        public GroupChatManager(
            IDbContextFactory<AppDbContext> dbFactory,
            IKeysManager keysManager,
            ISlackLogger slackLogger,
            IMessageEncryption messageEncryption,
            ISyncGroupMessageRegistry syncGroupMessageRegistry)
        {
            _dbFactory = dbFactory;
            _keysManager = keysManager;
            _messageEncryption = messageEncryption;
            _slackLogger = slackLogger;
            _syncGroupMessageRegistry = syncGroupMessageRegistry;
        }

        /// <summary>
        /// Returns every message of the chat, oldest first, with Sender loaded. AsNoTracking means
        /// edits to the returned objects are never saved by this context.
        /// </summary>
        public async Task<List<GroupChatMessage>> GetMessagesAsync(Guid chatId)
        {
            await using var _dbContext = await _dbFactory.CreateDbContextAsync();

            return await _dbContext.GroupChatMessages
                .Include(x => x.Sender)
                .Where(x => x.ChatId == chatId)
                .OrderBy(x => x.SentAt)
                .AsNoTracking()
                .ToListAsync();
        }

        /// <summary>
        /// Pages from the newest end: skip counts back from the latest message. The page is then
        /// re-sorted ascending. Example: with 50 messages numbered 1 to 50 from oldest,
        /// skip=20,take=20 sorts descending to 50..1, skips to 30, takes 30..11, and returns 11..30
        /// in ascending order.
        /// </summary>
        public async Task<List<GroupChatMessage>> GetMessagesAsync(Guid chatId, int skip, int take)
        {
            await using var _dbContext = await _dbFactory.CreateDbContextAsync();
            try
            {
                var messages = await _dbContext.GroupChatMessages
                    .Include(x => x.Sender)
                    .Where(x => x.ChatId == chatId)
                    .OrderByDescending(x => x.SentAt)
                    .Skip(skip)
                    .Take(take)
                    .AsNoTracking()
                    .ToListAsync();

                // The page is re-sorted in memory, so the database order only decides which
                // messages fall on the page, not the order the caller sees.
                return messages.OrderBy(m => m.SentAt).ToList();
            }
            catch (Exception ex)
            {
                // The original exception is only logged; callers get a generic Exception that
                // carries no inner exception.
                await _slackLogger.LogAsync(
                    $"An error occurred while getting paginated messages: {ex.Message}");
                throw new Exception("Error getting messages.");
            }
        }

        /// <summary>
        /// Same newest-first paging as the overload above, but it also loads the sender's Avatar
        /// and the message Attachment, so the result can be shown without further queries.
        /// </summary>
        public async Task<List<GroupChatMessage>> GetMessagesForChatAsync(Guid chatId, int skip, int take)

        {
            await using var _dbContext = await _dbFactory.CreateDbContextAsync();
            try
            {
                var messages = await _dbContext.GroupChatMessages
                                .Include(x => x.Sender)
                                                    .ThenInclude(user => user.Avatar)
                                .Include(x => x.Attachment)
                                .Where(x => x.ChatId == chatId)
                                .OrderByDescending(x => x.SentAt)
                                .Skip(skip)
                                .Take(take)
                                .AsNoTracking()
                                .ToListAsync();

                return messages.OrderBy(m => m.SentAt).ToList();
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync(
                    $"An error occurred while getting paginated messages: {ex.Message}");
                throw new Exception("Error getting messages.");
            }
        }

        /// <summary>
        /// Keyset page after a known message. It returns up to take messages sent after lastSentAt,
        /// plus any other message sharing that exact timestamp except lastMessageId itself.
        /// Ordering by SentAt then Id keeps ties in a fixed order. Example: A and B at 10:00 and C
        /// at 10:01, with last=(10:00, A), return B then C.
        /// </summary>
        public async Task<List<GroupChatMessage>> GetMessagesAfterInclusiveAsync(Guid chatId, DateTime lastSentAt, Guid lastMessageId, int take = 100)
        {
            await using var _dbContext = await _dbFactory.CreateDbContextAsync();

            return await _dbContext.GroupChatMessages
                .Include(x => x.Attachment)
                .Include(x => x.Sender)
                .ThenInclude(u => u.Avatar)
                .Where(x => x.ChatId == chatId
                            && (x.SentAt > lastSentAt
                                || (x.SentAt == lastSentAt && x.Id != lastMessageId)))
                .OrderBy(x => x.SentAt)
                .ThenBy(x => x.Id)
                .Take(take)

                .AsNoTracking()
                .ToListAsync();
        }

        public async Task<List<GroupChat>> GetChatsAsync()
        {

            await using var _dbContext = await _dbFactory.CreateDbContextAsync();
            {
                // Read once and captured by the query as a parameter, so the filter uses the user
                // who was current when the call started.
                var currentUserId = UserSettings.Instance.CURRENT_USER_ID;

                // Chats where the current user is a participant, each with all its messages
                // loaded.
                return await _dbContext.GroupChats
                    .Where(x => x.Participants.Any(p => p.RealUserId == currentUserId))
                    .Include(chat => chat.Messages)
                    .AsNoTracking()
                    .ToListAsync();
            }
        }

        public async Task<List<Guid>> GetChatsIdsAsync()
        {
            await using var _dbContext = await _dbFactory.CreateDbContextAsync();
            {
                var currentUserId = UserSettings.Instance.CURRENT_USER_ID;

                // Same participant filter as GetChatsAsync, but only Ids are projected, so no
                // messages or chat rows are loaded.
                return await _dbContext.GroupChats
                    .Where(x => x.Participants.Any(p => p.RealUserId == currentUserId))
                    
                    .Select(x => x.Id)
                    
                    .ToListAsync();
            }
        }

        /// <summary>
        /// The participant filter runs in the database. The name match runs in memory after
        /// ToListAsync, with a case-insensitive Contains, and a chat with a null Name never
        /// matches. An empty SearchQuery matches every named chat, and a null SearchQuery makes
        /// string.Contains throw ArgumentNullException.
        /// </summary>
        public async Task<List<GroupChat>> GetChatBySearch(string SearchQuery)
        {
            await using var _dbContext = await _dbFactory.CreateDbContextAsync();

            return (await _dbContext.GroupChats
                .Where(chat => chat.Participants.Any(p => p.RealUserId == UserSettings.Instance.CURRENT_USER_ID))
                .Include(chat => chat.Messages)
                .AsNoTracking()
                .ToListAsync())
                .Where(chat => chat.Name != null && chat.Name.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Returns null when no chat has this Id. Invites are included twice because each
        /// ThenInclude continues only the Include just before it, so loading both Recipient and
        /// Inviter needs two chains.
        /// </summary>
        public async Task<GroupChat?> GetChatAsync(Guid chatId)
        {
            await using var _dbContext = await _dbFactory.CreateDbContextAsync();

            return await _dbContext.GroupChats
                    .Include(x => x.Participants)
                    .ThenInclude(u => u.User)
                    .Include(x => x.Invites)
                    .ThenInclude(u => u.Recipient)
                    .Include(x => x.Invites)
                    .ThenInclude(u => u.Inviter)
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == chatId);
        }

        /// <summary>
        /// Stores a message received from elsewhere. It checks that the chat exists, decrypts
        /// EncryptedMessage with the chat's key from SecureStorage, copies the model into a new
        /// entity, links the local user row when one exists, and saves. It then flags the chat as
        /// updated unless it is the open chat.
        /// </summary>
        public async Task CreateMessageAsync(GroupChatMessage model)
        {
            await using var _dbContext = await _dbFactory.CreateDbContextAsync();
            {
                // This check runs before the try, so a null model reaches the caller as
                // ArgumentNullException itself, not as the wrapped exception.
                if (model == null)
                {
                    throw new ArgumentNullException(nameof(model), "The message model cannot be null.");
                }

                try
                {
                    var chat = await _dbContext.GroupChats.FindAsync(model.ChatId);
                    if (chat == null)
                    {
                        // Thrown inside the try, so the caller sees "Error creating the chat."
                        // followed by this not-found text.
                        throw new Exception($"Chat with Id {model.ChatId} not found.");
                    }

                    // The key is stored under the chat Id string by the CreateChatAsync overloads
                    // and AcceptChatAsync. GetAsync gives null when nothing was stored, and that
                    // value is passed on unchanged to the decryptor.
                    var privateKeyA = await SecureStorage.GetAsync(model.ChatId.ToString());
                    var message = await _messageEncryption.DecryptMessageWithPrivateKey(privateKeyA, model.EncryptedMessage);

                    // model.Sender must not be null here. When a user row exists, the tracked row
                    // is used, so the message links to it. Otherwise the untracked model.Sender is
                    // attached to the new message and joins the same Add.
                    var u = await _dbContext.Users.FindAsync(model.Sender.Id);

                    // Only these fields are copied. Message holds the freshly decrypted text, not
                    // the model's own Message value.
                    var newMessage = new GroupChatMessage
                    {
                        Id = model.Id,
                        ChatId = model.ChatId,
                        RealSenderId = model.RealSenderId,
                        Message = message,
                        EncryptedMessage = model.EncryptedMessage,
                        StateStatus = model.StateStatus,
                        SentAt = model.SentAt,
                    };

                    newMessage.Sender = u ?? model.Sender;

                    if (model.Attachment != null)
                    {
                        // Keeps the incoming attachment Id when it is set and makes a new Guid
                        // when it is Guid.Empty. MessageId ties the attachment to the new message.
                        var attachment = new GroupMessageAttachment
                        {
                            Id = model.Attachment.Id != Guid.Empty
                                ? model.Attachment.Id
                                : Guid.NewGuid(),

                            MessageId = newMessage.Id,

                            // зашифрований URL
                            EncryptedFileUrl = model.Attachment.EncryptedFileUrl,

                            // AES ключ / IV
                            EncryptedFileKey = model.Attachment.EncryptedFileKey,
                            EncryptedFileIV = model.Attachment.EncryptedFileIV,

                            // preview
                            ThumbnailBase64 = model.Attachment.ThumbnailBase64,

                            // метадані
                            FileName = model.Attachment.FileName,
                            FileType = model.Attachment.FileType,
                            FileSize = model.Attachment.FileSize,
                            FileHash = model.Attachment.FileHash,

                            // локальний шлях
                            LocalFilePath = model.Attachment.LocalFilePath
                        };

                        newMessage.Attachment = attachment;

                        // The attachment is reachable both through newMessage.Attachment and
                        // through this AddAsync. EF tracks the single instance once.
                        await _dbContext.GroupMessageAttachments.AddAsync(attachment);
                    }
                    await _dbContext.GroupChatMessages.AddAsync(newMessage);
                    // The message and its attachment are written in one SaveChangesAsync call, so
                    // both are stored or neither is.
                    await _dbContext.SaveChangesAsync();

                    // A null CURRENT_CHAT_ID never equals a chat Id, so the chat is flagged
                    // whenever no chat is open, as well as when a different chat is open.
                    if (NavigationSettings.Instance.CURRENT_CHAT_ID != model.ChatId ||
                        NavigationSettings.Instance.CURRENT_CHAT_ID == null)
                    {
                        // ChangeUpdatedChat uses its own context and only logs its errors, so a
                        // failed flag never fails the message that was already saved.
                        await ChangeUpdatedChat(model.ChatId.ToString()!, true);
                    }
                }
                catch (Exception ex)
                {
                    // The log call is not awaited. The inner message text is appended to the
                    // rethrown exception.
                    _ = _slackLogger.LogAsync($"An error occurred while creating the message: {ex.Message}");
                    throw new Exception("Error creating the chat. " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Replaces URL, key and IV with the given values, nulls included, and saves. Any failure,
        /// including a missing attachment, is logged and thrown as a generic exception. This
        /// overload never returns a failed result.
        /// </summary>
        public async Task<TeldevikResult<GroupMessageAttachment>> UpdateAttachment(Guid attachmentId, string? url, string? aesKey, string? iv)
        {
            try
            {
                await using var _dbContext = await _dbFactory.CreateDbContextAsync();

                var attachment = await _dbContext.GroupMessageAttachments.FindAsync(attachmentId);

                if (attachment == null)
                {
                    throw new Exception("Attachment not found");
                }

                attachment.EncryptedFileUrl = url;
                attachment.EncryptedFileKey = aesKey;
                attachment.EncryptedFileIV = iv;

                _dbContext.GroupMessageAttachments.Update(attachment);
                await _dbContext.SaveChangesAsync();

                // Set only after SaveChangesAsync, on an entity whose context is about to be
                // disposed. The stored path stays as it was, and only the returned object has no
                // local path.
                attachment.LocalFilePath = null;

                return new TeldevikResult<GroupMessageAttachment>(attachment);

            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("An error occurred while updating the attachment: " + ex.Message);

                throw new Exception($"Error updating attachment the chat.");
            }
        }

        /// <summary>
        /// Merge update: each string overwrites the stored one only when it is not null or
        /// whitespace, and FileSize only when it has a value, so a partial model cannot erase
        /// columns. Example: a model with just EncryptedFileUrl set changes only that column.
        /// Failures come back as a failed TeldevikResult, not as an exception.
        /// </summary>
        public async Task<TeldevikResult<GroupMessageAttachment>> UpdateAttachment(GroupMessageAttachment attachment)
        {
            try
            {
                await using var _dbContext = await _dbFactory.CreateDbContextAsync();

                // attachment must not be null. A null raises NullReferenceException here, which
                // the catch turns into a failed result.
                var existing = await _dbContext.GroupMessageAttachments.FindAsync(attachment.Id);

                if (existing == null)
                {
                    throw new Exception($"Attachment {attachment.Id} not found");
                }

                // IsNullOrWhiteSpace means a blank value such as " " never overwrites what is
                // stored.
                if(!String.IsNullOrWhiteSpace(attachment.EncryptedFileUrl))
                    existing.EncryptedFileUrl = attachment.EncryptedFileUrl;

                if (!String.IsNullOrWhiteSpace(attachment.EncryptedFileKey))
                    existing.EncryptedFileKey = attachment.EncryptedFileKey;

                if (!String.IsNullOrWhiteSpace(attachment.EncryptedFileIV))
                    existing.EncryptedFileIV = attachment.EncryptedFileIV;

                if (!String.IsNullOrWhiteSpace(attachment.FileName))
                    existing.FileName = attachment.FileName;

                if (!String.IsNullOrWhiteSpace(attachment.FileType))
                    existing.FileType = attachment.FileType;

                // FileSize is nullable, so any value replaces the stored size, 0 included, while
                // null leaves it unchanged.
                if (attachment.FileSize.HasValue)
                    existing.FileSize = attachment.FileSize;

                if (!String.IsNullOrWhiteSpace(attachment.FileHash))
                    existing.FileHash = attachment.FileHash;

                if (!String.IsNullOrWhiteSpace(attachment.ThumbnailBase64))
                    existing.ThumbnailBase64 = attachment.ThumbnailBase64;

                if (!String.IsNullOrWhiteSpace(attachment.LocalFilePath))
                    existing.LocalFilePath = attachment.LocalFilePath;

                // Update marks every column as modified, so all fields of the row are written,
                // changed or not.
                _dbContext.GroupMessageAttachments.Update(existing);
                await _dbContext.SaveChangesAsync();

                return new TeldevikResult<GroupMessageAttachment>(existing);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync(
                    "An error occurred while updating the attachment: " + ex.Message);

                return new TeldevikResult<GroupMessageAttachment>(ex);
            }
        }

        /// <summary>
        /// Saves an outgoing message from the current user, then saves an attachment that points at
        /// the local file, but only when path, mime and name are all non-empty. There are two
        /// SaveChangesAsync calls, so the message row is already stored if the attachment insert
        /// fails, although the method still throws then. The returned copy has no local path and no
        /// URL, key or IV.
        /// </summary>
        public async Task<TeldevikResult<GroupChatMessage>> CreateMessageWithFileSenderAsync(
        string message,
        Guid chatId,
        string? encryptedMessage,
        string? attachedFilePath,      // LOCAL path only
        string? attachedFileMime,      // mime
        string? attachedFileName,
        string? attachedThumbnail)
        {
            try
            {
                await using var _dbContext = await _dbFactory.CreateDbContextAsync();
                
                // CURRENT_USER_ID must have a value, because .Value throws otherwise. The user row
                // must also exist, because currentUser.Id is read just below.
                var currentUser = await _dbContext.Users.FindAsync(UserSettings.Instance.CURRENT_USER_ID.Value);

                // StateStatus.Local marks the message as not yet synced.
                // SyncLocalStateToSyncedAsync later moves it to Synced.
                var newMessage = new GroupChatMessage
                {
                    Sender = currentUser,
                    RealSenderId = currentUser.Id,
                    Message = message,
                    EncryptedMessage = encryptedMessage,
                    ChatId = chatId,
                    StateStatus = Terminus.DAL.Models.App.Enums.StateStatus.Local
                };

                await _dbContext.GroupChatMessages.AddAsync(newMessage);
                await _dbContext.SaveChangesAsync();

                // Stays null when any of the three attachment arguments is null or empty. A
                // thumbnail on its own never creates an attachment.
                GroupMessageAttachment? attachment = null;

                // ---------- ATTACHMENT ----------
                if (!string.IsNullOrEmpty(attachedFilePath) &&
                    !string.IsNullOrEmpty(attachedFileMime) &&
                    !string.IsNullOrEmpty(attachedFileName))
                {
                    attachment = new GroupMessageAttachment
                    {
                        FileName = attachedFileName,
                        FileType = attachedFileMime,

                        // LOCAL PATH
                        LocalFilePath = attachedFilePath,

                        // preview
                        ThumbnailBase64 = attachedThumbnail,

                        MessageId = newMessage.Id,
                    };

                    // Saved by a second SaveChangesAsync, after the message row has already been
                    // committed.
                    await _dbContext
                        .Set<GroupMessageAttachment>()
                        .AddAsync(attachment);

                    await _dbContext.SaveChangesAsync();

                    // Links the saved attachment to the tracked message. Only the selected fields
                    // are copied into the returned object.
                    newMessage.Attachment = attachment;
                }

                // sync / pending marker
                _syncGroupMessageRegistry.MarkAsProcessing(newMessage.Id);

                // return lightweight DTO
                return new TeldevikResult<GroupChatMessage>(
                    new GroupChatMessage
                    {
                        Id = newMessage.Id,
                        Sender = newMessage.Sender,
                        RealSenderId = newMessage.RealSenderId,
                        ChatId = newMessage.ChatId,
                        Message = newMessage.Message,
                        EncryptedMessage = newMessage.EncryptedMessage,
                        StateStatus = newMessage.StateStatus,
                        
                        Attachment = attachment is null ? null : new GroupMessageAttachment
                        {
                            Id = attachment.Id,
                            FileName = attachment.FileName,
                            FileType = attachment.FileType,
                            LocalFilePath = null,
                            MessageId = newMessage.Id,
                            ThumbnailBase64 = attachment.ThumbnailBase64
                        }
                    });
            }
            catch (Exception ex)
            {
                // Every failure here, a missing current user included, is logged and replaced by a
                // generic exception without the original details.
                await _slackLogger.LogAsync(
                    "An error occurred while creating the message: " + ex.Message);

                throw new Exception("Error creating the chat.");
            }
        }


        /// <summary>
        /// Text-only variant. The message is saved with RealSenderId only, with no Sender
        /// navigation and no attachment, and it is then marked as processing. Sender is not loaded
        /// in this context, so the returned copy's Sender comes from an entity where it was never
        /// set. Failures come back as a failed TeldevikResult instead of an exception.
        /// </summary>
        public async Task<TeldevikResult<GroupChatMessage>> CreateMessageSenderAsync(string message, Guid chatId,string encryptedMessage)
        {
            await using var _dbContext = await _dbFactory.CreateDbContextAsync();

            try
            {
                var newMessage = new GroupChatMessage
                {
                    ChatId = chatId,
                    EncryptedMessage = encryptedMessage,
                    Message = message,
                    RealSenderId = UserSettings.Instance.CURRENT_USER_ID,
                    StateStatus = Terminus.DAL.Models.App.Enums.StateStatus.Local
                };

                await _dbContext.GroupChatMessages.AddAsync(newMessage);
                await _dbContext.SaveChangesAsync();
                // Runs only after a successful save, so a message whose insert failed is never
                // registered.
                _syncGroupMessageRegistry.MarkAsProcessing(newMessage.Id);

                return new TeldevikResult<GroupChatMessage>(new GroupChatMessage
                {
                    Id = newMessage.Id,
                    Sender = newMessage.Sender,
                    RealSenderId = newMessage.RealSenderId,
                    ChatId = newMessage.ChatId,
                    StateStatus = newMessage.StateStatus,
                    Message = message,
                    EncryptedMessage = encryptedMessage
                });
            }
            catch (Exception ex)
            {
                _ = _slackLogger.LogAsync("An error occurred while creating the message: " + ex.Message);

                return new TeldevikResult<GroupChatMessage>(ex);
            }
        }

        /// <summary>
        /// Copies only ChatStatus and ParticipantPublicKey from the model and sets UpdatedAt to the
        /// current UTC time. All other fields of the model are ignored.
        /// </summary>
        public async Task UpdateChatAsync(GroupChat model)
        {
            await using var _dbContext = await _dbFactory.CreateDbContextAsync();
            {
                // Checked before the try, so this ArgumentNullException is not wrapped in the
                // generic exception below.
                if (model == null)
                {
                    throw new ArgumentNullException(nameof(model), "The chat model cannot be null.");
                }

                try
                {
                    var existingChat = await _dbContext.GroupChats.FindAsync(model.Id);
                    if (existingChat == null)
                    {
                        throw new Exception($"Chat with Id {model.Id} not found.");
                    }

                    existingChat.ChatStatus = model.ChatStatus;
                    existingChat.UpdatedAt = DateTime.UtcNow;
                    existingChat.ParticipantPublicKey = model.ParticipantPublicKey;

                    _dbContext.GroupChats.Update(existingChat);
                    await _dbContext.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    _ = _slackLogger.LogAsync("An error occurred while creating the chat: " + ex.Message);

                    throw new Exception("Error creating the chat.");
                }
            }
        }
        /// <summary>
        /// Batch form of CreateMessageAsync for incoming messages. Each message is decrypted and
        /// added to one shared context, and a single SaveChangesAsync after the loop writes them
        /// all. A failure on one message is logged and skips only that message, but a failure in
        /// the final save stores none of them.
        /// </summary>
        public async Task UpdateMessagesAsync(List<GroupChatMessage> messages)
        {
            await using var _dbContext = await _dbFactory.CreateDbContextAsync();
            {
                if (messages == null || messages.Count == 0)
                {
                    return;
                }

                // The type is Guid? because ChatId is nullable. The set makes ChangeUpdatedChat
                // run once per chat per batch. Example: five messages for chat X while chat Y is
                // open lead to one call for X.
                var updated = new HashSet<Guid?>();

                foreach (var message in messages)
                {
                    try
                    {
                        // A message whose chat is not stored locally is logged and skipped, and
                        // the rest of the batch goes on.
                        var chat = await _dbContext.GroupChats.FindAsync(message.ChatId);
                        if (chat == null)
                        {
                            _ = _slackLogger.LogAsync($"Chat not found for message {message.Id}");
                            continue;
                        }

                        // A missing key throws InvalidOperationException inside the try, so that
                        // message is logged twice and skipped.
                        var privateKeyA = await SecureStorage.GetAsync(message.ChatId?.ToString() ?? string.Empty);
                        if (privateKeyA == null)
                        {
                            _ = _slackLogger.LogAsync($"Private key not found for ChatId {message.ChatId}");
                            throw new InvalidOperationException($"Private key not found for ChatId {message.ChatId}");
                        }

                        var u = await _messageEncryption.DecryptMessageWithPrivateKey(privateKeyA, message.EncryptedMessage);

                        // The incoming Attachment object is reused as it is. CreateMessageAsync
                        // builds a new attachment entity instead.
                        var newMessage = new GroupChatMessage
                        {
                            Id = message.Id,
                            ChatId = message.ChatId,
                            RealSenderId = message.RealSenderId,
                            Message = u,
                            EncryptedMessage = message.EncryptedMessage,
                            StateStatus = message.StateStatus,
                            SentAt = message.SentAt,

                            Attachment = message.Attachment
                        };

                        // message.Sender must not be null. When no local user matches, Sender
                        // stays unset and only RealSenderId points to the sender.
                        var user = await _dbContext.Users.FindAsync(message.Sender.Id);

                        if (user != null)
                            newMessage.Sender = user;

                        // Only added to the context here; nothing is written until the save after
                        // the loop.
                        await _dbContext.GroupChatMessages.AddAsync(newMessage);

                        if (NavigationSettings.Instance.CURRENT_CHAT_ID != message.ChatId ||
                            NavigationSettings.Instance.CURRENT_CHAT_ID == null)
                        {
                            // ChangeUpdatedChat commits through its own context right away, so a
                            // chat can be flagged even when the later save of the batch fails.
                            if (updated.Add(message.ChatId))
                            {
                                await ChangeUpdatedChat(message.ChatId.ToString()!, true);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        _ = _slackLogger.LogAsync("An error occurred while updating the chat: " + ex.Message);
                    }
                }

                await _dbContext.SaveChangesAsync();
            }
        }


        /// <summary>
        /// Sets the UpdatedChat flag on one chat through a separate context. Every error in here is
        /// logged and not rethrown, so callers never see a failure.
        /// </summary>
        public async Task ChangeUpdatedChat(string chatId, bool UpdatedChat)
        {
            await using var _dbContext = await _dbFactory.CreateDbContextAsync();
            {
                try
                {
                    // Guid.Parse throws FormatException when the text is not a Guid. The catch
                    // below absorbs it.
                    var id = Guid.Parse(chatId);

                    var user = await _dbContext.GroupChats
                        .Where(x => x.Id == id)
                        .FirstOrDefaultAsync();

                    // The variable holds the chat. When no chat has this Id it is null, and the
                    // NullReferenceException raised here is absorbed by the catch.
                    user.UpdatedChat = UpdatedChat;

                    _dbContext.GroupChats.Update(user);

                    await _dbContext.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    _ = _slackLogger.LogAsync("An error occurred while changing UpdatedChat status: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Deletes a chat and all its dependent rows in one transaction, using set-based
        /// ExecuteDeleteAsync calls that run straight against the database and skip the change
        /// tracker. Child rows go first: attachments, then messages, participants and invites, and
        /// the chat row last. Any failure rolls everything back, and the original exception is
        /// rethrown.
        /// </summary>
        public async Task<GroupChat> DeleteGroupChat(Guid chatId)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            await using var tx = await db.Database.BeginTransactionAsync();

            try
            {
                // Loaded tracked before the deletes so a copy can be returned. ExecuteDeleteAsync
                // does not change this in-memory instance.
                var chat = await db.GroupChats
                    .AsTracking()
                    .FirstOrDefaultAsync(c => c.Id == chatId);

                if (chat == null)
                    throw new Exception($"GroupChat {chatId} not found");

                // Must run before the messages are deleted, because this filter reaches the chat
                // through a.Message.ChatId.
                await db.GroupMessageAttachments
                    .Where(a => a.Message.ChatId == chatId)
                    .ExecuteDeleteAsync();

                await db.GroupChatMessages
                    .Where(m => m.ChatId == chatId)
                    .ExecuteDeleteAsync();

                await db.GroupChatParticipants
                    .Where(p => p.ChatId == chatId)
                    .ExecuteDeleteAsync();

                await db.GroupChatInvites
                    .Where(i => i.ChatId == chatId)
                    .ExecuteDeleteAsync();

                await db.GroupChats
                    .Where(c => c.Id == chatId)
                    .ExecuteDeleteAsync();

                // Commits only after all five deletes have succeeded.
                await tx.CommitAsync();

                // The returned chat is a detached snapshot whose Messages is emptied, because
                // those rows no longer exist.
                chat.Messages = new();
                return chat;
            }
            catch (Exception ex)
            {
                await tx.RollbackAsync();
                await _slackLogger.LogAsync("DeleteGroupChat error: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Removes every message and attachment of a chat but keeps the chat, its participants and
        /// its invites. Unlike DeleteGroupChat, it loads the messages and removes them through the
        /// change tracker, with one SaveChangesAsync and no explicit transaction. Errors are logged
        /// and rethrown unchanged.
        /// </summary>
        public async Task<GroupChat> DeleteGroupChatMessages(Guid chatId)
        {
            await using var _dbContext = await _dbFactory.CreateDbContextAsync();
            {
                try
                {
                    var chat = await _dbContext.GroupChats
                        .Include(c => c.Messages)
                        .ThenInclude(m => m.Attachment)
                        .FirstOrDefaultAsync(c => c.Id == chatId);

                    if (chat == null)
                    {
                        throw new Exception($"PrivateChat {chatId} not found");
                    }

                    foreach (var message in chat.Messages)
                    {
                        // Attachments are removed next to their messages so both go in the same
                        // save.
                        if (message.Attachment != null)
                            _dbContext.GroupMessageAttachments.Remove(message.Attachment);
                    }

                    _dbContext.GroupChatMessages.RemoveRange(chat.Messages);

                    await _dbContext.SaveChangesAsync();

                    return chat;
                }
                catch (Exception ex)
                {
                    await _slackLogger.LogAsync($"DeletePrivateChatMessages error: {ex.Message}");
                    throw;
                }
            }
        }

        /// <summary>
        /// Deletes one message. It matches on both chat Id and message Id, so a message Id from
        /// another chat is treated as not found and throws. The attachment loaded with it is
        /// removed in the same save, and the removed message entity is returned.
        /// </summary>
        public async Task<GroupChatMessage> DeleteGroupChatMessage(Guid chatId, Guid messageId)
        {
            await using var _dbContext = await _dbFactory.CreateDbContextAsync();
            {
                try
                {
                    var message = await _dbContext.GroupChatMessages
                        .Include(m => m.Attachment)
                        .FirstOrDefaultAsync(m => m.ChatId == chatId && m.Id == messageId);

                    if (message == null)
                    {
                        throw new Exception($"PrivateMessage {messageId} in chat {chatId} not found");
                    }

                    // RemoveRange takes the single attachment through its params overload.
                    if (message.Attachment != null)
                        _dbContext.GroupMessageAttachments.RemoveRange(message.Attachment);

                    _dbContext.GroupChatMessages.Remove(message);

                    await _dbContext.SaveChangesAsync();

                    return message;
                }
                catch (Exception ex)
                {
                    await _slackLogger.LogAsync($"DeletePrivateChatMessage error: {ex.Message}");
                    throw;
                }
            }
        }

        /// <summary>
        /// Inserts the caller's model object itself, not a copy, after setting the current user as
        /// owner and creator. The model is changed and tracked by a context that is disposed on
        /// return. Entities reachable from it are added in the same save. No private key is stored
        /// here.
        /// </summary>
        public async Task CreateChatOfflineAsync(GroupChat model)
        {
            await using var _dbContext = await _dbFactory.CreateDbContextAsync();
            {
                if (model == null)
                {
                    throw new ArgumentNullException(nameof(model), "The chat model cannot be null.");
                }

                try
                {
                    model.ChatOwnerId = UserSettings.Instance.CURRENT_USER_ID;
                    model.CreatorId = UserSettings.Instance.CURRENT_USER_ID;

                    await _dbContext.GroupChats.AddAsync(model);
                    await _dbContext.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    _ = _slackLogger.LogAsync("An error occurred while creating the chat: " + ex.Message);

                    throw new Exception("Error creating the chat.");
                }
            }
        }

        /// <summary>
        /// Builds a new chat from the model with the current user as owner and creator. Only
        /// participants whose RealUserId matches a local user are added. The private key is written
        /// to SecureStorage before the database save. Errors are logged and rethrown unchanged.
        /// </summary>
        public async Task CreateChatAsync(GroupChat model, string privateKeyA)
        {
            await using var _dbContext = await _dbFactory.CreateDbContextAsync();
            {
                if (model == null)
                {
                    throw new ArgumentNullException(nameof(model), "The chat model cannot be null.");
                }

                try
                {
                    var newChat = new GroupChat
                    {
                        Id = model.Id,
                        Name = model.Name,
                        ChatOwnerId = UserSettings.Instance.CURRENT_USER_ID,
                        CreatorId = UserSettings.Instance.CURRENT_USER_ID,
                        UpdatedChat = false,
                        Messages = new List<GroupChatMessage>(),
                        Invites = new List<GroupChatInvite>(),
                        Participants = new List<GroupChatParticipantUser>(),
                        ParticipantPublicKey = model.ParticipantPublicKey
                    };

                    foreach (var participant in model.Participants)
                    {
                        try
                        {
                            // A null RealUserId throws on .Value. That participant is logged and
                            // skipped, and the chat is still created.
                            var u = await _dbContext.Users.FindAsync(participant.RealUserId.Value);
                            if (u != null)
                            {
                                newChat.Participants.Add(new GroupChatParticipantUser
                                {
                                    Id = participant.Id,
                                    Role = participant.Role,
                                    RealUserId = participant.RealUserId,
                                    User = u,
                                    ChatId = participant.ChatId
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            _ = _slackLogger.LogAsync("An error occurred while creating the chat: " + ex.Message);
                        }
                    }

                    await SecureStorage.SetAsync(newChat.Id.ToString(), privateKeyA);
                    // Sets the owner on the caller's model too. That object is not the entity
                    // being saved.
                    model.ChatOwnerId = UserSettings.Instance.CURRENT_USER_ID;

                    await _dbContext.GroupChats.AddAsync(newChat);
                    await _dbContext.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    _ = _slackLogger.LogAsync($"Error creating chat: {ex.Message}.");

                    throw;
                }
            }
        }

        /// <summary>
        /// Creates a new chat owned by the current user, who is its only participant, in the Admin
        /// role. After the save, privateKeyA is stored in SecureStorage under the new chat Id
        /// string, the key that the message decryption paths read. Failures come back as a failed
        /// TeldevikResult.
        /// </summary>
        public async Task<TeldevikResult<GroupChat>> CreateChatAsync(string name, string publicKeyA, string privateKeyA)
        {
            await using var _dbContext = await _dbFactory.CreateDbContextAsync();
            {
                try
                {
                    var chat = new GroupChat
                    {
                        Name = name,
                        Messages = new List<GroupChatMessage>(),
                        Invites = new List<GroupChatInvite>(),
                        Participants = new List<GroupChatParticipantUser>(),
                        ParticipantPublicKey = publicKeyA,
                        ChatOwnerId = UserSettings.Instance.CURRENT_USER_ID,
                        CreatorId = UserSettings.Instance.CURRENT_USER_ID,
                        UpdatedChat = false,
                        CreatedAt = DateTime.Now
                    };

                    // No ChatId is set. EF fills the foreign key from the chat whose Participants
                    // collection holds this entity.
                    chat.Participants.Add(new GroupChatParticipantUser
                    {
                        Role = Terminus.DAL.Models.DataBaseModels.Enums.ChatRole.Admin,
                        RealUserId = UserSettings.Instance.CURRENT_USER_ID
                    });

                    await _dbContext.GroupChats.AddAsync(chat);
                    await _dbContext.SaveChangesAsync();

                    await SecureStorage.SetAsync(chat.Id.ToString(), privateKeyA);

                    return new TeldevikResult<GroupChat>(chat);
                }
                catch (Exception ex)
                {
                    _ = _slackLogger.LogAsync($"Error creating chat: {ex.Message}.");

                    return new TeldevikResult<GroupChat>(ex);
                }
            }
        }

        /// <summary>
        /// Upserts a chat received through an invite. If the chat already exists, only participants
        /// with a new Id and an existing local user are added, and the name, keys and invites are
        /// left alone. Otherwise a new chat is built with the model's owner, creator, participants
        /// and invites. Both branches share the single SaveChangesAsync at the end.
        /// </summary>
        public async Task CreateChatFromInviteAsync(GroupChat model)
        {
            await using var _dbContext = await _dbFactory.CreateDbContextAsync();
            {
                if (model == null)
                {
                    throw new ArgumentNullException(nameof(model), "The chat model cannot be null.");
                }

                try
                {
                    // Loaded without tracking because it is only used to compare participant Ids
                    // and is never saved.
                    var foundedChat = await _dbContext.GroupChats
                        .Include(x => x.Participants)
                        .ThenInclude(u => u.User)
                        .Include(x => x.Invites)
                        .ThenInclude(u => u.Recipient)
                        .Include(x => x.Invites)
                        .ThenInclude(u => u.Inviter)
                        .AsNoTracking()
                        .FirstOrDefaultAsync(x => x.Id == model.Id);

                    if (foundedChat != null)
                    {
                        var newParticipants = new List<GroupChatParticipantUser>();

                        foreach (var participant in model.Participants)
                        {
                            try
                            {
                                // Example: model participants P1, P2 and P3, with P1 already
                                // stored, add P2 and P3, as long as their users exist locally.
                                if (!foundedChat.Participants.Any(y => y.Id == participant.Id))
                                {
                                    var u = await _dbContext.Users.FindAsync(participant.RealUserId.Value);
                                    if (u != null)
                                    {
                                        newParticipants.Add(new GroupChatParticipantUser
                                        {
                                            Id = participant.Id,
                                            Role = participant.Role,
                                            RealUserId = participant.RealUserId,
                                            User = u,
                                            ChatId = participant.ChatId
                                        });
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _ = _slackLogger.LogAsync($"Error creating participant: {ex.Message}");
                            }
                        }

                        // Added through the context directly. Each new participant's ChatId comes
                        // from the incoming participant, not from foundedChat.
                        _dbContext.AddRange(newParticipants);
                    }
                    else
                    {
                        var newChat = new GroupChat
                        {
                            Id = model.Id,
                            Name = model.Name,
                            ChatOwnerId = model.ChatOwnerId,
                            CreatorId = model.CreatorId,
                            UpdatedChat = false,
                            Messages = new List<GroupChatMessage>(),
                            Invites = new List<GroupChatInvite>(),
                            Participants = new List<GroupChatParticipantUser>(),
                            ParticipantPublicKey = model.ParticipantPublicKey,
                            CreatedAt = DateTime.Now
                        };

                        foreach (var participant in model.Participants)
                        {
                            try
                            {
                                var u = await _dbContext.Users.FindAsync(participant.RealUserId.Value);
                                if (u != null)
                                {
                                    newChat.Participants.Add(new GroupChatParticipantUser
                                    {
                                        Id = participant.Id,
                                        Role = participant.Role,
                                        RealUserId = participant.RealUserId,
                                        User = u,
                                        ChatId = participant.ChatId
                                    });
                                }
                            }
                            catch (Exception ex)
                            {
                                _ = _slackLogger.LogAsync($"Error creating chat: {ex.Message}.");
                            }
                        }

                        // Invites are copied from the model. An invite already stored with the
                        // same Id is marked for removal before a new entity with that Id is built
                        // and added to the new chat.
                        foreach (var invite in model.Invites)
                        {
                            try
                            {
                                var foundedInvite = await _dbContext.GroupChatInvites.FirstOrDefaultAsync(x => x.Id == invite.Id);
                                if (foundedInvite != null)
                                {
                                    _dbContext.GroupChatInvites.Remove(foundedInvite);
                                }

                                var newInvite = new GroupChatInvite
                                {
                                    Id = invite.Id,
                                    ChatId = invite.ChatId,
                                    RealInviterId = invite.RealInviterId,
                                    RealRecipientId = invite.RealRecipientId,
                                    ChatName = invite.ChatName,
                                    EncryptedAesKey = invite.EncryptedAesKey,
                                    EncryptedPrivateKey = invite.EncryptedPrivateKey,
                                    Status = invite.Status,
                                    StateStatus = invite.StateStatus
                                };

                                // A null RealInviterId or RealRecipientId throws on .Value, so
                                // that invite is logged and skipped. A user that isn't stored
                                // locally only leaves the navigation unset.
                                var inviter = await _dbContext.Users.FindAsync(invite.RealInviterId.Value);
                                if (inviter != null)
                                    newInvite.Inviter = inviter;

                                var recipient = await _dbContext.Users.FindAsync(invite.RealRecipientId.Value);
                                if (recipient != null)
                                    newInvite.Recipient = recipient;

                                newChat.Invites.Add(newInvite);
                            }
                            catch (Exception ex)
                            {
                                _ = _slackLogger.LogAsync($"Error creating invite: {ex.Message}.");
                            }
                        }

                        await _dbContext.GroupChats.AddAsync(newChat);
                    }

                    // One save for whichever branch ran. Failures are logged and replaced by a
                    // generic exception.
                    await _dbContext.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    _ = _slackLogger.LogAsync("An error occurred while creating the chat: " + ex.Message);

                    throw new Exception("Error creating the chat.");
                }
            }
        }


        /// <summary>
        /// Makes the same field updates as UpdateChatAsync, then stores privateKeyA under the chat
        /// Id in SecureStorage. The key is written only after the database save succeeds, so a
        /// failed update stores no key.
        /// </summary>
        public async Task AcceptChatAsync(GroupChat model, string privateKeyA)
        {
            await using var _dbContext = await _dbFactory.CreateDbContextAsync();
            {
                if (model == null)
                {
                    throw new ArgumentNullException(nameof(model), "The chat model cannot be null.");
                }

                try
                {
                    var existingChat = await _dbContext.GroupChats.FindAsync(model.Id);
                    if (existingChat == null)
                    {
                        throw new Exception($"Chat with Id {model.Id} not found.");
                    }

                    existingChat.ChatStatus = model.ChatStatus;
                    existingChat.UpdatedAt = DateTime.UtcNow;
                    existingChat.ParticipantPublicKey = model.ParticipantPublicKey;

                    _dbContext.GroupChats.Update(existingChat);
                    await _dbContext.SaveChangesAsync();

                    await SecureStorage.SetAsync(model.Id.ToString(), privateKeyA);
                }
                catch (Exception ex)
                {
                    _ = _slackLogger.LogAsync("An error occurred while creating the chat: " + ex.Message);

                    throw new Exception("Error creating the chat.");
                }
            }
        }

        /// <summary>
        /// Like UpdateChatAsync, but it also copies StateStatus from the model.
        /// </summary>
        public async Task ChangeChatStatusAsync(GroupChat model)
        {
            await using var _dbContext = await _dbFactory.CreateDbContextAsync();
            {
                if (model == null)
                {
                    throw new ArgumentNullException(nameof(model), "The chat model cannot be null.");
                }

                try
                {
                    var existingChat = await _dbContext.GroupChats.FindAsync(model.Id);
                    if (existingChat == null)
                    {
                        throw new Exception($"Chat with Id {model.Id} not found.");
                    }

                    existingChat.ChatStatus = model.ChatStatus;
                    existingChat.UpdatedAt = DateTime.UtcNow;
                    existingChat.ParticipantPublicKey = model.ParticipantPublicKey;
                    existingChat.StateStatus = model.StateStatus;

                    _dbContext.GroupChats.Update(existingChat);
                    await _dbContext.SaveChangesAsync();

                    await _dbContext.GroupChats.ToListAsync();
                }
                catch (Exception ex)
                {
                    _ = _slackLogger.LogAsync("An error occurred while creating the chat: " + ex.Message);

                    throw new Exception("Error creating the chat.");
                }
            }
        }

        /// <summary>
        /// Sets a new status by chat Id and returns the status the chat had before the change.
        /// Example: a chat in status A changed to B returns A. Not-found and other errors are
        /// logged and replaced by a generic exception.
        /// </summary>
        public async Task<ChatStatus> ChangeChatStatusAsync(Guid chatId, ChatStatus status)
        {
            await using var _dbContext = await _dbFactory.CreateDbContextAsync();
            {
                try
                {
                    var model = await _dbContext.GroupChats.FindAsync(chatId);

                    if (model == null)
                    {
                        throw new Exception($"Chat with Id {chatId} not found.");
                    }

                    // Read before the change, because the next line changes this same tracked
                    // entity.
                    var previousChatStatus = model.ChatStatus;


                    model.ChatStatus = status;
                    model.UpdatedAt = DateTime.UtcNow;

                    _dbContext.GroupChats.Update(model);
                    await _dbContext.SaveChangesAsync();

                    await _dbContext.GroupChats.ToListAsync();

                    return previousChatStatus;
                }
                catch (Exception ex)
                {
                    _ = _slackLogger.LogAsync("An error occurred while creating the chat: " + ex.Message);

                    throw new Exception("Error creating the chat.");
                }
            }
        }

        /// <summary>
        /// Moves the chats and messages listed in chats from Local to Synced. Items in any other
        /// state keep that state, and items that don't exist locally are skipped. Every change is
        /// written in one SaveChangesAsync at the end, so an error on one chat or message is only
        /// logged and the rest are still processed.
        /// </summary>
        public async Task SyncLocalStateToSyncedAsync(List<GroupChatDTO> chats)
        {
            await using var _dbContext = await _dbFactory.CreateDbContextAsync();
            if (chats == null || chats.Count == 0) return;

            foreach (var dtoChat in chats)
            {
                try
                {
                    // Messages are loaded with each chat so the listed messages can be matched by
                    // Id in memory. A message listed under a different chat's Id is not found.
                    var dbChat = await _dbContext.GroupChats
                        .Include(gc => gc.Messages)
                        .FirstOrDefaultAsync(gc => gc.Id == dtoChat.Id);

                    if (dbChat == null) continue;

                    // Only Local moves to Synced; chats in any other state are left alone.
                    if (dbChat.StateStatus == StateStatus.Local)
                        dbChat.StateStatus = StateStatus.Synced;

                    foreach (var dtoMessage in dtoChat.Messages)
                    {
                        try
                        {
                            var dbMsg = dbChat.Messages.FirstOrDefault(m => m.Id == dtoMessage.Id);
                            if (dbMsg != null)
                            {
                                if (dbMsg.StateStatus == StateStatus.Local)
                                    dbMsg.StateStatus = StateStatus.Synced;
                            }
                        }
                        catch (Exception ex)
                        {
                            _ = _slackLogger.LogAsync(
                                "An error occurred while synchronizing chat: " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _ = _slackLogger.LogAsync(
                        "An error occurred while synchronizing chat: " + ex.Message);
                }
            }

            await _dbContext.SaveChangesAsync();
        }

        /// <summary>
        /// Sets the StateStatus of one message. When no message has that Id it throws
        /// ArgumentNullException for the parameter name "message", not a not-found exception.
        /// </summary>
        public async Task ChangeMessageStateStatusAsync(Guid chatMessageId, StateStatus newStatus)
        {
            await using var _dbContext = await _dbFactory.CreateDbContextAsync();
            {
                var model = await _dbContext.GroupChatMessages.FirstOrDefaultAsync(x => x.Id == chatMessageId);
                if (model != null)
                {
                    model.StateStatus = newStatus;
                    _dbContext.GroupChatMessages.Update(model);

                    await _dbContext.SaveChangesAsync();
                    return;
                }
                throw new ArgumentNullException("message", "The message model cannot be null.");
                

            }
        }

        // Chats and users are keyed by Guid; nothing calls these int-keyed members.
        public Task DeleteChatAsync(int chatId) => throw new NotSupportedException();
        public Task AddUserToChatAsync(int chatId, int userId) => throw new NotSupportedException();
        public Task RemoveUserFromChatAsync(int chatId, int userId) => throw new NotSupportedException();

    }
}
