/*
 * Coordinates group chat work on the client between the local storage managers, the server and the
 * UI. Outgoing actions write to local storage first, then push each step to subscribers registered
 * through Subscribe, then call the server and record the resulting state. These actions are
 * sending one or many messages with an optional encrypted file, creating chats and invites, and
 * accepting or rejecting invites. Listener methods take results pushed from the server and store
 * them. Sync methods upload locally pending chats, messages or invites, then check the server's
 * list against a fresh local read, running the per-item work one at a time through a single-slot
 * semaphore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Maui.Storage;
using System.Data;
using Terminus.Settings;
using Terminus.Settings.Settings;
using Microsoft.AspNetCore.SignalR.Client;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.LocalModels.Chats;
using Terminus.DAL.Models.LocalModels.Chats.PrivateChat;
using Terminus.DAL.Models.LocalModels.Chats.GroupChats;
using Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;
using Terminus.DAL.Models.DataBaseModels.Enums;
using Terminus.DAL.Models.DataBaseModels.Chats;
using Teldevik.Infrastructure;
using Terminus.BLL.Interfaces;
using Terminus.BLL.Interfaces.Encryption;
using Microsoft.EntityFrameworkCore;
using Terminus.DAL.Models.LocalModels.Files;
using Terminus.DAL.Models.LocalModels.MessageStatus;
using Terminus.DAL.Models.App.Enums;
using Terminus.DAL.Models.Abstractions;

namespace Terminus.BLL.Services.GroupChatsHubService
{
    /// <summary>
    /// Holds one callback per subscriber key and one semaphore for the lifetime of the instance, so
    /// every method on one instance shares the same subscribers and the same serialization of sync
    /// work.
    /// </summary>
    public class GroupChatsApi
    {
        /// <summary>
        /// Nullable. CreateChat and AcceptChatInvite dereference it with the null-forgiving
        /// operator to call JoinGroup, so a null connection makes those calls throw inside their
        /// try blocks; DisposeAsync only disposes it when present.
        /// </summary>
        private HubConnection? _hubConnection;
        private readonly IKeysManager _keysManager;
        private readonly ITeldevikValidationService _validationService;
        private readonly IGroupChatManager _chatManager;
        private readonly IMultiServiceSend _multiServiceSend;
        private readonly IGroupChatInvitesManager _chatInvitesManager;
        private readonly ISlackLogger _slackLogger;
        private readonly IMessageEncryption _messageEncryption;
        private readonly IGroupChatParticipantManager _participantManager;
        private readonly ISessionManager _sessionManager;
        private readonly INotificationEventService _notificationEventService;
        private readonly INotificationEventServiceSync _notificationEventServiceSync;
        private readonly ISyncGroupMessageRegistry _syncGroupMessageRegistry;
        private readonly IEncryptionService _encryptionService;
        private readonly IApiService _apiService;

        /// <summary>
        /// Maps a subscriber key to a single callback. Keys used here are "messages",
        /// "groupMessages", "groupMessages_add", "groupMessages_add_list", "groupMessages_status",
        /// "groupChats" and "groupChatsInvite". The payload type depends on the key: the string
        /// "Success", a GroupChatMessage, a List&lt;GroupChatMessage&gt;, or a MessageStatusUpdate.
        /// </summary>
        private readonly Dictionary<string, Action<object>> _callbacks = new();

        /// <summary>
        /// Initial and maximum count of 1, so ExecuteInDbContextQueue lets only one action run at a
        /// time.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new(1, 1);

        /// <summary>
        /// Only stores the injected services; no connection setup happens here, and hubConnection
        /// may be null.
        /// </summary>
        public GroupChatsApi(
            IApiService apiService,
            IEncryptionService encryptionService,
            HubConnection? hubConnection,
            IMessageEncryption messageEncryption,
            ISlackLogger slackLogger,
            IKeysManager keysManager,
            ITeldevikValidationService validationService,
            IGroupChatManager chatManager,
            ISessionManager sessionManager,
            IGroupChatInvitesManager chatInvitesManager,
            IGroupChatParticipantManager participantManager,
            IMultiServiceSend multiServiceSend,
            INotificationEventService notificationEventService,
            INotificationEventServiceSync notificationEventServiceSync,
            ISyncGroupMessageRegistry syncGroupMessageRegistry
            )
        {
            _keysManager = keysManager;
            _apiService = apiService;
            _encryptionService = encryptionService;
            _hubConnection = hubConnection;
            _sessionManager = sessionManager;
            _validationService = validationService;
            _chatManager = chatManager;
            _slackLogger = slackLogger;
            _messageEncryption = messageEncryption;
            _chatInvitesManager = chatInvitesManager;
            _participantManager = participantManager;
            _multiServiceSend = multiServiceSend;
            _notificationEventService = notificationEventService;
            _notificationEventServiceSync = notificationEventServiceSync;
            _syncGroupMessageRegistry = syncGroupMessageRegistry;
        }

        /// <summary>
        /// Clears the chat's UpdatedChat flag locally and tells the "messages" subscriber; a
        /// failure is logged and swallowed, so the returned task completes normally either way.
        /// </summary>
        public async Task ChangeUpdatedChat(string chatId)
        {
            try
            {
                _chatManager.ChangeUpdatedChat(chatId, UpdatedChat: false);
                NotifySubscribers("messages", "Success");
            }
            catch (Exception e)
            {
                await _slackLogger.LogAsync($"Error on change Group chat updated status: {e.Message}");
            }
        }

        /// <summary>
        /// Registers only the first callback per key: a second Subscribe with an existing key is
        /// ignored and the earlier callback stays, so a caller replacing a handler must Unsubscribe
        /// first. Because the method is async void, callers can't await it, and an exception is
        /// only logged.
        /// </summary>
        public async void Subscribe(string key, Action<object> callback)
        {
            try
            {
                if (!_callbacks.ContainsKey(key))
                {
                    _callbacks[key] = callback;
                }
            }
            catch (Exception e)
            {
                await _slackLogger.LogAsync($"Error on subscribe async: {e.Message}");
            }
        }

        /// <summary>
        /// Removes the callback for the key; an unknown key is a no-op.
        /// </summary>
        public async void Unsubscribe(string key)
        {
            try
            {
                if (_callbacks.ContainsKey(key))
                {
                    _callbacks.Remove(key);
                }
            }
            catch (Exception e)
            {
                await _slackLogger.LogAsync($"Error on unsubscribe async: {e.Message}");
            }
        }

        /// <summary>
        /// Calls the callback for the key synchronously on the caller's thread; a key with no
        /// subscriber does nothing. An exception thrown by the callback is caught and logged rather
        /// than propagated, so a failing handler never aborts the send or sync flow that raised the
        /// notification.
        /// </summary>
        public async void NotifySubscribers(string key, object data)
        {
            try
            {
                if (_callbacks.TryGetValue(key, out var callback))
                {
                    callback(data);
                }
            }
            catch (Exception e)
            {
                await _slackLogger.LogAsync($"Error on notify subscribers async for key '{key}': {e.Message}");
            }
        }

        #region Listeners

        /// <summary>
        /// Handles one message pushed from the server. A failed result goes to the validation
        /// service and comes back as a failed TeldevikResult without touching storage. A successful
        /// one is stored through the chat manager, then "groupMessages" subscribers are told to
        /// refresh. Exceptions are logged and replaced by a new Exception carrying only a fixed
        /// message.
        /// </summary>
        public async Task<TeldevikResult> MultiUserChatMessageReceived(TeldevikResult<GroupChatMessage> message)
        {
            try
            {
                if (!message.Success)
                {
                    await _validationService.ProcessResult(message);
                    return new TeldevikResult("PrivateMessageReceived. Error creating message on listener");
                }

                await _chatManager.CreateMessageAsync(message.Data);
                NotifySubscribers("groupMessages", "Success");
            }
            catch (Exception e)
            {
                await _slackLogger.LogAsync($"PrivateMessageReceived: {e.Message}");
                throw new Exception("PrivateMessageReceived. Error processing the message.");
            }

            return new TeldevikResult();
        }

        /// <summary>
        /// Batch form of the handler above: messages are stored one by one in list order, and
        /// subscribers are notified once after the whole list. If storing one message throws,
        /// earlier ones stay stored and later ones are skipped. An empty successful list stores
        /// nothing but still notifies.
        /// </summary>
        public async Task<TeldevikResult> MultiUserChatMessagesReceived(TeldevikResult<List<GroupChatMessage>> messages)
        {
            try
            {
                if (!messages.Success)
                {
                    await _validationService.ProcessResult(messages);
                    return new TeldevikResult("PrivateMessageReceived. Error creating message on listener");
                }

                foreach (GroupChatMessage message in messages.Data)
                {
                    await _chatManager.CreateMessageAsync(message);
                }
                NotifySubscribers("groupMessages", "Success");
            }
            catch (Exception e)
            {
                await _slackLogger.LogAsync($"PrivateMessageReceived: {e.Message}");
                throw new Exception("PrivateMessageReceived. Error processing the message.");
            }

            return new TeldevikResult();
        }

        /// <summary>
        /// Stores an invite pushed from the server and refreshes "groupChatsInvite" subscribers.
        /// Failed results are handed to the validation service; exceptions are logged and rethrown
        /// as a plain Exception.
        /// </summary>
        public async Task<TeldevikResult> MultiUserChatInviteReceived(TeldevikResult<GroupChatInvite> invite)
        {
            try
            {
                if (!invite.Success)
                {
                    await _validationService.ProcessResult(invite);
                    return new TeldevikResult("GroupChatInvite. Error creating chat on listener");
                }

                await _chatInvitesManager.CreateChatInviteAsync(invite.Data);

                NotifySubscribers("groupChatsInvite", "Success");

                return new TeldevikResult();
            }
            catch (Exception e)
            {
                await _slackLogger.LogAsync($"GroupChatInvite: {e.Message}");
                throw new Exception("GroupChatInvite. Error creating the chat.");
            }
        }

        /// <summary>
        /// When another user accepts, the invite's local status is updated first and then the new
        /// participant is stored, both taken from the same pushed result; subscribers refresh only
        /// after both succeed.
        /// </summary>
        public async Task<TeldevikResult> MultiUserChatInvitationAccepted(TeldevikResult<GroupChatAcceptInviteResult> invite)
        {
            try
            {
                if (!invite.Success)
                {
                    await _validationService.ProcessResult(invite);
                    return new TeldevikResult("GroupChatInviteAccepted. Error creating chat on listener");
                }

                await _chatInvitesManager.ChangeChatInviteStatusAsync(invite.Data.Invite);

                await _participantManager.CreateParticipant(invite.Data.Participant);

                NotifySubscribers("groupChatsInvite", "Success");

                return new TeldevikResult();
            }
            catch (Exception e)
            {
                await _slackLogger.LogAsync($"GroupChatInviteAccepted: {e.Message}");
                throw new Exception("GroupChatInviteAccepted. Error creating the chat.");
            }
        }

        /// <summary>
        /// Only the invite status changes here; no participant is added or removed.
        /// </summary>
        public async Task<TeldevikResult> MultiUserChatInvitationRejected(TeldevikResult<GroupChatInvite> invite)
        {
            try
            {
                if (!invite.Success)
                {
                    await _validationService.ProcessResult(invite);
                    return new TeldevikResult("GroupChatInviteRejected. Error creating chat on listener");
                }

                await _chatInvitesManager.ChangeChatInviteStatusAsync(invite.Data);

                NotifySubscribers("groupChatsInvite", "Success");

                return new TeldevikResult();
            }
            catch (Exception e)
            {
                await _slackLogger.LogAsync($"GroupChatInviteRejected: {e.Message}");
                throw new Exception("GroupChatInviteRejected. Error creating the chat.");
            }
        }
        #endregion

        /// <summary>
        /// Serializes the given action on the single-slot semaphore. The sync methods start one
        /// such call per remote item and await them together with Task.WhenAll, so the items queue
        /// here and run one after another rather than in parallel against the local data managers.
        /// Releasing in finally keeps a throwing action from blocking every later one.
        /// </summary>
        private async Task<TeldevikResult> ExecuteInDbContextQueue(Func<Task<TeldevikResult>> action)
        {
            await _semaphore.WaitAsync();

            try
            {
                var result = await action();

                return result;
            }
            finally
            {
                _semaphore.Release();
            }
        }

        #region Send Message

        /// <summary>
        /// Sends one message to a group chat. The text is encrypted with the participant public
        /// key, and the message is created locally, with an attachment record when path, MIME type
        /// and name are all non-null (the thumbnail is optional). Its state moves through New,
        /// FileUploading and FileUploaded (file only), Sending, Sent, and Synced once the server
        /// accepts it. Each step is stored through the chat manager and pushed as
        /// "groupMessages_status". Without a file this includes two one-second pauses.
        /// </summary>
        public async Task<TeldevikResult> SendMessage(
            string message,
            Guid chatId,
            string participantPublicKey,
            string? attachedFilePath,
            string? attachedFileMime,
            string? attachedFileName,
            string? attachedThumbnail
            )
        {
            try
            {
                // Both the plain text and this ciphertext are passed to the chat manager when the
                // message is created.
                var messageEncrypted = await _messageEncryption.EncryptMessageWithPublicKey(participantPublicKey, message);

                TeldevikResult<GroupChatMessage> groupMessage;
                if (attachedFileMime != null && attachedFileName != null && attachedFilePath != null)
                {
                    groupMessage = await _chatManager.CreateMessageWithFileSenderAsync(message, chatId, messageEncrypted, attachedFilePath, attachedFileMime, attachedFileName, attachedThumbnail);
                }
                else
                {
                    groupMessage = await _chatManager.CreateMessageSenderAsync(message, chatId, messageEncrypted);
                }

                // A failed local create is returned as is, before any subscriber is notified.
                if (!groupMessage.Success)
                {
                    return groupMessage;
                }

                NotifySubscribers("groupMessages_add", groupMessage.Data);

                NotifySubscribers("groupChats", "Success");
                // The New status is only announced to the UI here; nothing is stored for it.
                NotifySubscribers("groupMessages_status", new MessageStatusUpdate { MessageId = groupMessage.Data.Id, Status = StateStatus.New });

                await Task.Delay(1000); // Delay for better UI performance

                if (attachedFileMime != null && attachedFileName != null && attachedFilePath != null)
                {
                    // A new key and IV are made for each upload. The raw values go to the upload
                    // call, and they are stored only after being encrypted with the participant
                    // public key.
                    byte[] aesKey = _encryptionService.GenerateAesKey(256);
                    byte[] iv = _encryptionService.GenerateIV();

                    await _chatManager.ChangeMessageStateStatusAsync(groupMessage.Data.Id, StateStatus.FileUploading);
                    NotifySubscribers("groupMessages_status", new MessageStatusUpdate { MessageId = groupMessage.Data.Id, Status = StateStatus.FileUploading });

                    // The upload receives the chat id, the file details, the raw key and IV, the
                    // "group" marker and the current user id. Reading Value on a missing user id
                    // throws, which the catch below turns into a failed result.
                    var uploadResp = await _apiService.UploadEncryptedFileWithEncryptedMetaAsync<FileUploadResponse>(
                        $"{GlobalSettings.Instance.SERVER_URL}/Files/Upload",
                        chatId,
                        attachedFilePath,
                        attachedFileName,
                        attachedFileMime,
                        aesKey,
                        iv,
                        "group",
                        UserSettings.Instance.CURRENT_USER_ID!.Value);

                    // On a missing response or an empty SecureUrl the method returns here, so the
                    // message keeps the FileUploading state stored above and is not sent to the
                    // server.
                    if (uploadResp == null || string.IsNullOrEmpty(uploadResp.SecureUrl))
                    {
                        return new TeldevikResult("File upload failed");
                    }

                    var encryptedAESKey = await _messageEncryption.EncryptBytesWithPublicKey(participantPublicKey, aesKey);
                    var encryptedIV = await _messageEncryption.EncryptBytesWithPublicKey(participantPublicKey, iv);

                    // Checked after the upload because the attachment id is needed to store the
                    // URL and the encrypted key material.
                    if (groupMessage.Data.Attachment == null)
                    {
                        return new TeldevikResult("Attachment entity was not created");
                    }

                    // Stores the server URL and the encrypted key and IV on the attachment; the
                    // returned entity then replaces the one on the in-memory message.
                    var updatedAttachment = await _chatManager.UpdateAttachment(
                        groupMessage.Data.Attachment.Id,
                        uploadResp.SecureUrl,
                        encryptedAESKey,
                        encryptedIV
                    );

                    if (!updatedAttachment.Success || updatedAttachment.Data == null)
                    {
                        return new TeldevikResult("Failed to update attachment");
                    }

                    groupMessage.Data.Attachment = updatedAttachment.Data;
                    groupMessage.Data.Attachment.LocalFilePath = attachedFilePath; // Set local file path for immediate use

                    await _chatManager.ChangeMessageStateStatusAsync(groupMessage.Data.Id, StateStatus.FileUploaded);
                    NotifySubscribers("groupMessages_status", new MessageStatusUpdate { MessageId = groupMessage.Data.Id, Status = StateStatus.FileUploaded });
                }


                await _chatManager.ChangeMessageStateStatusAsync(groupMessage.Data.Id, StateStatus.Sending);
                NotifySubscribers("groupMessages_status", new MessageStatusUpdate { MessageId = groupMessage.Data.Id, Status = StateStatus.Sending });

                await Task.Delay(1000); // Delay for better UI performance

                await _chatManager.ChangeMessageStateStatusAsync(groupMessage.Data.Id, StateStatus.Sent);
                NotifySubscribers("groupMessages_status", new MessageStatusUpdate { MessageId = groupMessage.Data.Id, Status = StateStatus.Sent });

                // The DTO is built only after the attachment is replaced, so what goes to the
                // server includes the URL and encrypted key material.
                GroupChatMessageDTO m = new GroupChatMessageDTO(groupMessage.Data);

                // Passes a hub method name and an HTTP path to the multi-service sender, whose
                // result becomes this method's return value on success.
                var result = await _multiServiceSend.SendRequestMulty<GroupChatMessageDTO, GroupChatMessageDTO>(m, "SendGroupMessage", "/MultiUserChats/SendMessage");

                // On failure the message stays in the Sent state stored above; Synced is written
                // only after the server accepts the message.
                if (!result.Success)
                {
                    await _validationService.ProcessResult(result);
                    return new TeldevikResult("Error sending message");
                }

                await _chatManager.ChangeMessageStateStatusAsync(groupMessage.Data.Id, StateStatus.Synced);
                NotifySubscribers("groupMessages_status", new MessageStatusUpdate { MessageId = groupMessage.Data.Id, Status = StateStatus.Synced });

                // Clears the message's entry in the registry that SyncChatsWithMessages queries
                // through IsProcessing when it picks local messages to upload.
                _syncGroupMessageRegistry.Unmark(groupMessage.Data.Id);

                _notificationEventService.Notify("events", "Message successfully sent");

                return result;
            }
            catch (Exception e)
            {
                _notificationEventService.Notify("events", "Error while Sending message");

                await _slackLogger.LogAsync($"Exception sending message: {e.Message}");
                return new TeldevikResult("Error sending message");
            }
        }

        /// <summary>
        /// Sends several messages in one server call. When a file is given, it belongs only to the
        /// first message and the rest are plain. Each message is encrypted and created locally in
        /// list order, and one that fails to create is dropped from the batch. For three messages
        /// with a file: the first gets the attachment, then each of the three goes through New,
        /// Sending and Sent with two 500 ms pauses (about 3 s in total). A single request then
        /// sends the three DTOs and each is marked Synced.
        /// </summary>
        public async Task<TeldevikResult> SendMessages(
            List<string> messages,
            Guid chatId,
            string participantPublicKey,
            string? attachedFilePath,
            string? attachedFileMime,
            string? attachedFileName,
            string? attachedThumbnail
            )
        {
            try
            {
                var groupChatMessages = new List<GroupChatMessage>();

                GroupChatMessage? firstMessageWithFile = null;

                if (attachedFileMime != null && attachedFileName != null && attachedFilePath != null)
                {
                    bool isFirst = true;
                    foreach (var message in messages)
                    {
                        var messageEncrypted = await _messageEncryption.EncryptMessageWithPublicKey(participantPublicKey, message);

                        TeldevikResult<GroupChatMessage> createdMessage;
                        // isFirst is cleared even when the first create fails; in that case no
                        // later message carries the file and firstMessageWithFile stays null,
                        // which skips the upload below.
                        if (isFirst)
                        {
                            createdMessage = await _chatManager.CreateMessageWithFileSenderAsync(message, chatId, messageEncrypted, attachedFilePath, attachedFileMime, attachedFileName, attachedThumbnail);

                            if (createdMessage.Success)
                            {
                                firstMessageWithFile = createdMessage.Data;
                            }

                            isFirst = false;
                        }
                        else
                        {
                            createdMessage = await _chatManager.CreateMessageSenderAsync(message, chatId, messageEncrypted);
                        }

                        if (createdMessage.Success)
                        {
                            groupChatMessages.Add(createdMessage.Data);
                        }
                    }
                }
                else
                {
                    foreach (var message in messages)
                    {
                        var messageEncrypted = await _messageEncryption.EncryptMessageWithPublicKey(participantPublicKey, message);

                        var createdMessage = await _chatManager.CreateMessageSenderAsync(message, chatId, messageEncrypted);

                        if (createdMessage.Success)
                        {
                            groupChatMessages.Add(createdMessage.Data);
                        }
                    }
                }

                // Sent before any status change. With an empty input, or when every create fails,
                // the list is empty and is still sent, and the batch request below goes out with
                // no messages.
                NotifySubscribers("groupMessages_add_list", groupChatMessages);

                NotifySubscribers("groupChats", "Success");

                if (firstMessageWithFile != null)
                {
                    byte[] aesKey = _encryptionService.GenerateAesKey(256);
                    byte[] iv = _encryptionService.GenerateIV();

                    await _chatManager.ChangeMessageStateStatusAsync(firstMessageWithFile.Id, StateStatus.FileUploading);
                    NotifySubscribers("groupMessages_status", new MessageStatusUpdate { MessageId = firstMessageWithFile.Id, Status = StateStatus.FileUploading });

                    var uploadResp = await _apiService.UploadEncryptedFileWithEncryptedMetaAsync<FileUploadResponse>(
                        $"{GlobalSettings.Instance.SERVER_URL}/Files/Upload",
                        chatId,
                        attachedFilePath,
                        attachedFileName,
                        attachedFileMime,
                        aesKey,
                        iv,
                        "group",
                        UserSettings.Instance.CURRENT_USER_ID!.Value);

                    if (uploadResp == null || string.IsNullOrEmpty(uploadResp.SecureUrl))
                    {
                        return new TeldevikResult("File upload failed");
                    }

                    var encryptedAESKey = await _messageEncryption.EncryptBytesWithPublicKey(participantPublicKey, aesKey);
                    var encryptedIV = await _messageEncryption.EncryptBytesWithPublicKey(participantPublicKey, iv);

                    if (firstMessageWithFile.Attachment == null)
                    {
                        return new TeldevikResult("Attachment entity was not created");
                    }

                    var updatedAttachment = await _chatManager.UpdateAttachment(
                        firstMessageWithFile.Attachment.Id,
                        uploadResp.SecureUrl,
                        encryptedAESKey,
                        encryptedIV
                    );

                    if (!updatedAttachment.Success || updatedAttachment.Data == null)
                    {
                        return new TeldevikResult("Failed to update attachment");
                    }

                    firstMessageWithFile.Attachment = updatedAttachment.Data;

                    // The list entry is found by Id and given the updated attachment, so the DTOs
                    // built below carry the URL and the encrypted keys.
                    var messageWithAttachment = groupChatMessages.FirstOrDefault(x => x.Id == firstMessageWithFile.Id);

                    if (messageWithAttachment != null)
                    {
                        messageWithAttachment.Attachment = updatedAttachment.Data;
                    }

                    await _chatManager.ChangeMessageStateStatusAsync(firstMessageWithFile.Id, StateStatus.FileUploaded);
                    NotifySubscribers("groupMessages_status", new MessageStatusUpdate { MessageId = firstMessageWithFile.Id, Status = StateStatus.FileUploaded });
                }

                // Status steps run for one message after another, so the pauses add up with the
                // batch size.
                foreach (var groupMessage in groupChatMessages)
                {
                    NotifySubscribers("groupMessages_status", new MessageStatusUpdate { MessageId = groupMessage.Id, Status = StateStatus.New });

                    await Task.Delay(500); // Delay for better UI performance

                    await _chatManager.ChangeMessageStateStatusAsync(groupMessage.Id, StateStatus.Sending);
                    NotifySubscribers("groupMessages_status", new MessageStatusUpdate { MessageId = groupMessage.Id, Status = StateStatus.Sending });

                    await Task.Delay(500); // Delay for better UI performance

                    await _chatManager.ChangeMessageStateStatusAsync(groupMessage.Id, StateStatus.Sent);
                    NotifySubscribers("groupMessages_status", new MessageStatusUpdate { MessageId = groupMessage.Id, Status = StateStatus.Sent });
                }

                var mappedMessages = groupChatMessages
                    .Select(msg => new GroupChatMessageDTO(msg))
                    .ToList();

                // One request for the whole batch; a failure leaves every message in Sent.
                var result = await _multiServiceSend.SendRequestMulty<List<GroupChatMessageDTO>, List<GroupChatMessageDTO>>(mappedMessages, "SendGroupMessages", "/MultiUserChats/SendMessages");

                if (!result.Success)
                {
                    await _validationService.ProcessResult(result);
                    return new TeldevikResult("Error sending message");
                }

                // Unlike SendMessage, here the Synced status is announced and the registry entry
                // cleared before the state is stored for each message.
                foreach (var message in groupChatMessages)
                {
                    NotifySubscribers("groupMessages_status", new MessageStatusUpdate { MessageId = message.Id, Status = StateStatus.Synced });

                    _syncGroupMessageRegistry.Unmark(message.Id);

                    await _chatManager.ChangeMessageStateStatusAsync(message.Id, StateStatus.Synced);
                }

                _notificationEventService.Notify("events", "Message successfully sent");

                return result;
            }
            catch (Exception e)
            {
                _notificationEventService.Notify("events", "Error while Sending message");

                await _slackLogger.LogAsync($"Exception sending message: {e.Message}");
                return new TeldevikResult("Error sending message");
            }
        }

        #endregion

        #region Create Chats

        /// <summary>
        /// Creates a group chat. A new key pair is generated, the chat is stored locally with both
        /// keys, subscribers refresh, and the chat is sent to the server. A server failure only
        /// goes to the validation service: the user is still told the chat was created, the hub
        /// still joins the chat's group, and the method returns success. On success the server's
        /// copy updates the local chat status. Exceptions are logged and rethrown as a plain
        /// Exception.
        /// </summary>
        public async Task<TeldevikResult> CreateChat(string name)
        {
            try
            {
                _notificationEventService.Notify("events", "Creating Group Chat...");

                var token = await SecureStorage.GetAsync("auth");

                var (privateKey, publicKey) = await _keysManager.GenerateKeysAsync();

                var chat = await _chatManager.CreateChatAsync(name, privateKey, publicKey);
                if (!chat.Success)
                {
                    await _validationService.ProcessResult(chat);
                    return chat;
                }

                NotifySubscribers("groupChats", "Success");

                var result = await _multiServiceSend.SendRequest<GroupChat, GroupChat>(chat.Data, "/MultiUserChats/CreateChat");
                if (!result.Success)
                {
                    await _validationService.ProcessResult(result);
                }
                else
                {
                    await _chatManager.ChangeChatStatusAsync(result.Data);
                }


                _notificationEventService.Notify("events", "Group Chat created");

                // Joins the hub group named by the chat id so later pushes for this chat reach
                // this connection.
                await _hubConnection!.InvokeAsync("JoinGroup", chat.Data.Id);

                return new TeldevikResult();
            }
            catch (Exception e)
            {
                _notificationEventService.Notify("events", "Error while Creating chat");
                await _slackLogger.LogAsync($"Error creating Group chat: {e.Message}");
                throw new Exception("Error creating the Group chat.");
            }
        }

        /// <summary>
        /// Looks the user up by username on the server. If the lookup fails, the result only goes
        /// to the validation service, and the method still reports "Invite created" and success. If
        /// it succeeds with no user, a failed result is returned before anything is stored.
        /// Otherwise the invite is created locally for that user and sent to the server; on success
        /// the server's copy updates the local invite state.
        /// </summary>
        public async Task<TeldevikResult> CreateChatInvite(Guid chatId, string username)
        {
            try
            {
                _notificationEventService.Notify("events", "Creating Invite to Group chat...");

                var userExists = await _multiServiceSend.SendRequest<SearchBy<string>, UserModel>(new SearchBy<string>(username), "/Users/FindUserByUsername");

                if(!userExists.Success)
                {
                    await _validationService.ProcessResult(userExists);
                }
                else
                {
                    if (userExists.Data == null)
                    {
                        return new TeldevikResult { Success = false };
                    }

                    var token = await SecureStorage.GetAsync("auth");

                    var invite = await _chatInvitesManager.CreateChatInviteAsync(chatId, userExists.Data);
                    if (!invite.Success)
                    {
                        await _validationService.ProcessResult(invite);
                        return invite;
                    }

                    NotifySubscribers("groupChats", "Success");

                    var result = await _multiServiceSend.SendRequest<GroupChatInvite, GroupChatInvite>(invite.Data, "/MultiUserChats/CreateInvite");
                    if (!result.Success)
                    {
                        await _validationService.ProcessResult(result);
                    }
                    else
                    {
                        await _chatInvitesManager.ChangeChatInviteStateStatusAsync(result.Data);
                    }
                }

                _notificationEventService.Notify("events", "Invite created");

                return new TeldevikResult();
            }
            catch (Exception e)
            {
                _notificationEventService.Notify("events", "Error while Creating invite");
                await _slackLogger.LogAsync($"Error creating Group chat: {e.Message}");
                throw new Exception("Error creating the Group chat.");
            }
        }

        /// <summary>
        /// Accepts a locally stored pending invite. The server returns the chat, which is stored
        /// locally, and the invite is marked Accepted. HybridDecryptMessage then combines the
        /// user's private key, read from secure storage under the current user id, with the
        /// invite's EncryptedAesKey and EncryptedPrivateKey. Its result is saved in secure storage
        /// under the chat id. Finally the connection joins the chat's hub group. Exceptions become
        /// a failed result rather than being rethrown.
        /// </summary>
        public async Task<TeldevikResult> AcceptChatInvite(Guid inviteId)
        {
            try
            {
                var invite = await _chatInvitesManager.FindPendingChatInviteById(inviteId);

                if (invite == null)
                {
                    return new TeldevikResult("Pending invite not found");
                }

                var acceptInvite = new AcceptInvite
                {
                    InviteId = inviteId
                };

                var result = await _multiServiceSend.SendRequest<AcceptInvite, GroupChat>(acceptInvite, "/MultiUserChats/AcceptInvite");
                if (!result.Success)
                {
                    await _validationService.ProcessResult(result);
                    return new TeldevikResult("Error on Accepting Invite.");
                }

                await _chatManager.CreateChatFromInviteAsync(result.Data);

                invite.Status = InviteStatus.Accepted;
                await _chatInvitesManager.ChangeChatInviteStatusAsync(invite);

                // A missing user key is reported and logged but doesn't stop the acceptance;
                // nothing is then saved under the chat id.
                var privateKey = await SecureStorage.GetAsync(UserSettings.Instance.CURRENT_USER_ID.ToString()!);
                if (privateKey != null)
                {
                    var keyToSave = await _messageEncryption.HybridDecryptMessage(privateKey, invite.EncryptedAesKey, invite.EncryptedPrivateKey);

                    await SecureStorage.SetAsync(result.Data.Id.ToString(), keyToSave);
                }
                else
                {
                    _notificationEventService.Notify("events", "Private key not found for group chats");

                    await _slackLogger.LogAsync($"Private key not found for group chats. User: {UserSettings.Instance.CURRENT_USER_ID.ToString()!}");
                }

                NotifySubscribers("groupChats", "Success");
                NotifySubscribers("groupChatsInvite", "Success");

                _notificationEventService.Notify("events", "Invite Accepted");

                await _hubConnection!.InvokeAsync("JoinGroup", result.Data.Id);

                return new TeldevikResult();
            }
            catch (Exception e)
            {
                _notificationEventService.Notify("events", "Error while Accepting Creating");
                return new TeldevikResult(e);
            }
        }
        /// <summary>
        /// Rejects a pending invite using the same request type as acceptance, with a different
        /// path. The "Invite Rejected" notice goes out before the server result is checked, so it
        /// appears even when the request fails. The local invite becomes Rejected only on success.
        /// There is no try/catch, so exceptions reach the caller.
        /// </summary>
        public async Task<TeldevikResult> RejectСhatInvite(Guid inviteId)
        {
            var invite = await _chatInvitesManager.FindPendingChatInviteById(inviteId);

            if (invite == null)
            {
                return new TeldevikResult("Pending invite not found");
            }

            var acceptInvite = new AcceptInvite
            {
                InviteId = inviteId
            };

            var result = await _multiServiceSend.SendRequest<AcceptInvite, GroupChat>(acceptInvite, "/MultiUserChats/RejectInvite");

            _notificationEventService.Notify("events", "Invite Rejected");

            if (!result.Success)
            {
                await _validationService.ProcessResult(result);
                return new TeldevikResult("Error updating Group chat invite status.");
            }

            invite.Status = InviteStatus.Rejected;
            await _chatInvitesManager.ChangeChatInviteStatusAsync(invite);

            NotifySubscribers("groupChatsInvite", "Success");

            return result;
        }
        #endregion

        #region Sync Chats

        /// <summary>
        /// Two-phase sync for group chats. Phase one uploads local work: chats still in Local
        /// state, or with Local messages, are sent with only those Local messages the registry
        /// doesn't report as processing, and what was sent is then marked synced locally. Phase two
        /// takes the server's key list, reloads local chats, and one chat at a time creates chats
        /// missing locally or updates existing ones. Progress goes out as "10" through "100" and
        /// then "end", eleven steps on a full run.
        /// </summary>
        public async Task<TeldevikResult> SyncChatsWithMessages()
        {
            try
            {
                await NotifyWithDelay("events_groupchats_page_sync", "10");

                var localChats = await _chatManager.GetChatsAsync();

                // A chat qualifies by its own Local state or by having a Local message, so a Local
                // chat with no local messages is still sent, with an empty Messages list.
                var chatsWithCreatedState = localChats
                    .Where(chat => chat.StateStatus == StateStatus.Local || chat.Messages.Any(m => m.StateStatus == StateStatus.Local))
                    .Select(chat => new GroupChatDTO
                    {
                        Id = chat.Id,
                        Messages = chat.Messages
                            .Where(m => m.StateStatus == StateStatus.Local && !_syncGroupMessageRegistry.IsProcessing(m.Id))
                            .Select(m => new GroupChatMessageDTO(m))
                            .ToList(),
                        ParticipantPublicKey = chat.ParticipantPublicKey,
                        Name = chat.Name,
                        CreatedAt = chat.CreatedAt,
                        UpdatedAt = chat.UpdatedAt,
                        DeletedAt = chat.DeletedAt,
                        StateStatus = chat.StateStatus,
                        CreatorId = chat.CreatorId,
                        UpdatedChat = chat.UpdatedChat,
                        ChatOwnerId = chat.ChatOwnerId,
                        ChatStatus = chat.ChatStatus
                    })
                    .ToList();

                await NotifyWithDelay("events_groupchats_page_sync", "20");

                // The response is a list of ChatsKeys whose ChatId, ChatStatus and LastMessageId
                // drive the reconciliation below.
                var chatsListResult = await _multiServiceSend.SendRequest<List<GroupChatDTO>, List<ChatsKeys>>(chatsWithCreatedState, "/MultiUserChats/GetAllChatsStatuses");
                if (!chatsListResult.Success)
                {
                    return chatsListResult;
                }

                await NotifyWithDelay("events_groupchats_page_sync", "30");

                await NotifyWithDelay("events_groupchats_page_sync", "40");

                // Runs only after the server call succeeded, and is given the same DTO list that
                // was sent.
                await _chatManager.SyncLocalStateToSyncedAsync(chatsWithCreatedState);

                // With no data the progress jumps from "40" to "80" and ends, and no remote chat
                // is reconciled.
                if (chatsListResult?.Data == null)
                {
                    await NotifyWithDelay("events_groupchats_page_sync", "80");

                    await NotifyWithDelay("events_groupchats_page_sync", "90");

                    await NotifyWithDelay("events_groupchats_page_sync", "100");

                    await NotifyWithDelay("events_groupchats_page_sync", "end");

                    return chatsListResult;
                }

                var chatsList = chatsListResult.Data;

                // Reloaded after the state change above so comparisons see current rows.
                // ToDictionary throws on a duplicate Id, which the catch turns into a failed
                // result.
                var localChatsList = await _chatManager.GetChatsAsync();

                var localChatsDict = localChatsList.ToDictionary(c => c.Id);

                await NotifyWithDelay("events_groupchats_page_sync", "50");

                await NotifyWithDelay("events_groupchats_page_sync", "60");

                // One queued task per remote chat. Individual results are not inspected, so a
                // failed chat doesn't change the overall success returned below.
                var tasks = chatsList.Select(remoteChat =>
                {
                    return ExecuteInDbContextQueue(async () =>
                    {
                        if (!localChatsDict.TryGetValue(remoteChat.ChatId, out var localChat))
                        {
                            return await SyncCreateChatAsync(remoteChat);
                        }

                        return await SyncUpdateChatAsync(localChat, remoteChat);

                    });
                }).ToList();

                await Task.WhenAll(tasks);

                await NotifyWithDelay("events_groupchats_page_sync", "70");

                await NotifyWithDelay("events_groupchats_page_sync", "80");

                await NotifyWithDelay("events_groupchats_page_sync", "90");

                await NotifyWithDelay("events_groupchats_page_sync", "100");

                await NotifyWithDelay("events_groupchats_page_sync", "end");

                NotifySubscribers("groupChats", "Success");
                NotifySubscribers("groupMessages", "Success");

                return new TeldevikResult();
            }
            catch (Exception e)
            {
                // Sends "end" even on failure so a progress display waiting for it can close.
                await NotifyWithDelay("events_groupchats_page_sync", "end");

                await _slackLogger.LogAsync($"Error while syncing Group chats: {e.Message}");
                _notificationEventService.Notify("events", "Error while Syncing Group chats");

                return new TeldevikResult(e);
            }
        }

        /// <summary>
        /// Fetches the full chat for an id the server knows but this device doesn't, and stores it
        /// through the same call used when an invite is accepted, unless the server marks it
        /// Deleted. Exceptions become a failed result without logging.
        /// </summary>
        private async Task<TeldevikResult> SyncCreateChatAsync(ChatsKeys remoteChat)
        {
            try
            {
                var chatResult = await _multiServiceSend.SendRequest<SearchBy<Guid>, GroupChat>(new SearchBy<Guid>(remoteChat.ChatId), "/MultiUserChats/FindChatById");

                if (!chatResult.Success)
                {
                    await _validationService.ProcessResult(chatResult);
                    return new TeldevikResult { Success = false };
                }

                var chat = chatResult.Data;

                if (chat.ChatStatus != ChatStatus.Deleted)
                {
                    await _chatManager.CreateChatFromInviteAsync(chat);
                }

                return new TeldevikResult { Success = true };
            }
            catch (Exception e)
            {
                return new TeldevikResult { Success = false };
            }
        }

        /// <summary>
        /// Reconciles a chat present on both sides. A status difference triggers a fetch of the
        /// full chat, which is stored without its messages; a remote status of Updated also forces
        /// a message fetch. Messages are also fetched whenever ShouldUpdateMessages reports a
        /// different last message.
        /// </summary>
        private async Task<TeldevikResult> SyncUpdateChatAsync(GroupChat localChat, ChatsKeys remoteChat)
        {
            try
            {
                var needMessagesUpdate = false;
                // Check chat status
                if (localChat.ChatStatus != remoteChat.ChatStatus)
                {
                    var chatResult = await _multiServiceSend.SendRequest<SearchBy<Guid>, GroupChat>(new SearchBy<Guid>(remoteChat.ChatId), "/MultiUserChats/FindChatById");

                    if (!chatResult.Success)
                    {
                        await _validationService.ProcessResult(chatResult);
                        return new TeldevikResult { Success = false };
                    }

                    var remote = chatResult.Data;

                    // Messages are cleared before UpdateChatAsync so the chat update carries chat
                    // fields only; message rows are handled by the block below.
                    remote.Messages = null;

                    needMessagesUpdate = remote.ChatStatus == ChatStatus.Updated;

                    await _chatManager.UpdateChatAsync(remote);
                }

                // Fetch and update messages
                if (needMessagesUpdate || ShouldUpdateMessages(localChat, remoteChat))
                {
                    var messages = await FetchMessagesAsync(localChat, remoteChat);
                    if (messages != null)
                    {
                        await _chatManager.UpdateMessagesAsync(messages);
                    }
                }

                return new TeldevikResult { Success = true };
            }
            catch (Exception e)
            {
                await _slackLogger.LogAsync($"Error updating Group chat during synchronization: {e.Message}");
                return new TeldevikResult { Success = false };
            }
        }

        /// <summary>
        /// With a known local last message, it requests only messages after it, using the request
        /// field MeasageId as named. Without one, it fetches the whole chat and takes all its
        /// messages. It returns null on an unsuccessful result, missing data or an exception, which
        /// makes the caller skip the update.
        /// </summary>
        private async Task<List<GroupChatMessage>?> FetchMessagesAsync(GroupChat localChat, ChatsKeys remoteChat)
        {
            try
            {
                if (localChat.LastMessage != null)
                {
                    var getChatWithMessagesRequest = new FindChatWithMessagesAfterById
                    {
                        ChatId = localChat.Id,
                        MeasageId = localChat.LastMessage.Id
                    };

                    var chatResult = await _multiServiceSend.SendRequest<FindChatWithMessagesAfterById, GroupChat>(getChatWithMessagesRequest, "/MultiUserChats/FindChatWithMessagesAfterById");
                    return chatResult.Success && chatResult.Data != null ? chatResult.Data.Messages : null;
                }
                else
                {
                    var chatResult = await _multiServiceSend.SendRequest<SearchBy<Guid>, GroupChat>(new SearchBy<Guid>(remoteChat.ChatId), "/MultiUserChats/FindChatById");
                    return chatResult.Success && chatResult.Data != null ? chatResult.Data.Messages : null;
                }
            }
            catch (Exception e)
            {
                await _slackLogger.LogAsync(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Same two-phase shape as SyncChatsWithMessages, for invites. Local invites whose sync
        /// state (StateStatus) is Pending are sent and then marked synced. Each invite in the
        /// server's list is then handled one at a time: created locally when unknown, or given the
        /// server's invite status (Status, separate from StateStatus) when it differs. No progress
        /// events are sent, and subscribers refresh only when the server returned data.
        /// </summary>
        public async Task<TeldevikResult> SyncInvites()
        {
            try
            {
                var localChatsInvites = await _chatInvitesManager.GetChatsInvitesAsync();

                var invitesWithCreatedState = localChatsInvites
                    .Where(invite => invite.StateStatus == StateStatus.Pending)
                    .ToList();

                var invitesListResult = await _multiServiceSend.SendRequest<List<GroupChatInvite>, List<GroupChatInvite>>(invitesWithCreatedState, "/MultiUserChats/GetAllChatsInvites");
                if (!invitesListResult.Success)
                {
                    return invitesListResult;
                }

                await _chatInvitesManager.SyncLocalStateToSyncedAsync(invitesWithCreatedState);

                if (invitesListResult?.Data != null)
                {
                    var invitesList = invitesListResult.Data;

                    var localInvitesList = await _chatInvitesManager.GetChatsInvitesAsync();

                    var localChatsInvitesDict = localInvitesList.ToDictionary(c => c.Id);

                    var tasks = invitesList.Select(remoteInvite =>
                    {
                        return ExecuteInDbContextQueue(async () =>
                        {
                            if (!localChatsInvitesDict.TryGetValue(remoteInvite.Id, out var localChat))
                            {
                                return await SyncCreateChatInviteAsync(remoteInvite);
                            }

                            return await SyncUpdateChatInviteAsync(localChat, remoteInvite);

                        });
                    }).ToList();

                    await Task.WhenAll(tasks);

                    NotifySubscribers("groupChatsInvite", "Success");
                }

                return new TeldevikResult();
            }
            catch (Exception e)
            {
                _notificationEventService.Notify("events", "Error while Syncing Group chats Invites");
                return new TeldevikResult(e);
            }
        }

        /// <summary>
        /// Stores an invite unknown locally only if the server still reports it Pending; accepted
        /// or rejected invites are not recreated on this device. Exceptions become a failed result
        /// without logging.
        /// </summary>
        private async Task<TeldevikResult> SyncCreateChatInviteAsync(GroupChatInvite remoteInvite)
        {
            try
            {
                var chatInviteResult = await _multiServiceSend.SendRequest<SearchBy<Guid>, GroupChatInvite>(new SearchBy<Guid>(remoteInvite.Id), "/MultiUserChats/FindChatInviteById");

                if (!chatInviteResult.Success)
                {
                    await _validationService.ProcessResult(chatInviteResult);
                    return new TeldevikResult { Success = false };
                }

                var chat = chatInviteResult.Data;
                if (chat.Status == InviteStatus.Pending)
                {
                    await _chatInvitesManager.CreateChatInviteAsync(chat);
                }

                return new TeldevikResult { Success = true };
            }
            catch (Exception e)
            {
                return new TeldevikResult { Success = false };
            }
        }

        /// <summary>
        /// Only the invite status is compared; when it differs the full invite is fetched and its
        /// status stored, otherwise nothing is written.
        /// </summary>
        private async Task<TeldevikResult> SyncUpdateChatInviteAsync(GroupChatInvite localInvite, GroupChatInvite remoteInvite)
        {
            try
            {
                // Check chat status
                if (localInvite.Status != remoteInvite.Status)
                {
                    var inviteResult = await _multiServiceSend.SendRequest<SearchBy<Guid>, GroupChatInvite>(new SearchBy<Guid>(remoteInvite.Id), "/MultiUserChats/FindChatInviteById");

                    if (!inviteResult.Success)
                    {
                        await _validationService.ProcessResult(inviteResult);
                        return new TeldevikResult { Success = false };
                    }

                    var remote = inviteResult.Data;

                    await _chatInvitesManager.ChangeChatInviteStatusAsync(remote);
                }

                return new TeldevikResult { Success = true };
            }
            catch (Exception e)
            {
                await _slackLogger.LogAsync($"Error updating Group chat during synchronization: {e.Message}");
                return new TeldevikResult { Success = false };
            }
        }

        /// <summary>
        /// True when the chat has no local last message, or when the remote last message id differs
        /// from the local one. Example: local last A and remote last B gives true; local last A and
        /// remote last A gives false.
        /// </summary>
        private bool ShouldUpdateMessages(GroupChat localChat, ChatsKeys remoteChat)
        {
            return localChat.LastMessage != null ? remoteChat.LastMessageId != localChat.LastMessage.Id : true;
        }

        /// <summary>
        /// Sends a progress value and awaits its delivery. Until the startup sync has ended, each
        /// call also yields and then waits delay ms (500 by default), so a full
        /// SyncChatsWithMessages run of eleven calls adds about 5.5 s. Once OnStartSyncEnd is true,
        /// calls return without pausing.
        /// </summary>
        private async Task NotifyWithDelay(string key, string value, int delay = 500)
        {
            await _notificationEventServiceSync.Notify(key, value);

            if (!AppStateTracker.Instance.OnStartSyncEnd)
            {
                await Task.Yield();     // Give main thread a moment for UI redraw
                await Task.Delay(delay);
            }
        }
        #endregion

        /// <summary>
        /// Logs and disposes the hub connection when one was given; nothing happens when it is
        /// null.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_hubConnection != null)
            {
                _slackLogger.LogAsync("closed page");

                await _hubConnection.DisposeAsync();
            }
        }
    }
}
