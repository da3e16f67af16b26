/*
 * Coordinates one user's private end-to-end chats between local storage and a remote server.
 * Incoming events and status changes are written through the chat manager, and in-process
 * subscribers are then told to refresh through a keyed callback table. Outgoing messages are
 * encrypted with the participant's public key and stored locally before any network call.
 * Attachments are uploaded with a fresh AES key whose key and IV are then public-key encrypted.
 * Message state is walked through a fixed sequence with UI notifications at each step. A sync pass
 * reports local unsynced work, gets per-chat keys back, and then creates or updates each chat one
 * at a time under a shared semaphore.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Maui.Storage;
using Terminus.BLL.Interfaces.Encryption;
using Teldevik.Infrastructure;
using Terminus.BLL.Interfaces;
using Terminus.DAL.Models.App.Enums;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;
using Terminus.DAL.Models.LocalModels.Chats.PrivateChat;
using Terminus.DAL.Models.LocalModels.MessageStatus;
using Terminus.DAL.Models.LocalModels.Files;
using Terminus.Settings.Settings;

namespace Terminus.BLL.Services.ChatsHubService;

/// <summary>
/// Holds a single callback table and a single semaphore, so every caller sharing an instance shares
/// both the subscriptions and the one-at-a-time queue used by sync.
/// </summary>
public class PrivateChatsApi 
{
    /// <summary>
    /// Maps a notification key to at most one callback. Keys used here are "messages", "chats",
    /// "messages_add", "messages_add_list" and "messages_status", and their payloads differ: a
    /// "Success" string, a PrivateMessage, a List&lt;PrivateMessage&gt; or a MessageStatusUpdate.
    /// It is a plain Dictionary with no locking.
    /// </summary>
    private readonly Dictionary<string, System.Action<object>> _callbacks = new();
    /// <summary>
    /// Within this class it is read only by DisposeAsync; sending goes through _multiServiceSend
    /// instead.
    /// </summary>
    private HubConnection _hubConnection;
    private readonly IMultiServiceSend _multiServiceSend;
    private readonly IKeysManager _keysManager;
    private readonly ITeldevikValidationService _validationService;
    private readonly IChatManager _chatManager;
    private readonly ISlackLogger _slackLogger;
    private readonly IMessageEncryption _messageEncryption;
    private readonly ISessionManager _sessionManager;
    private readonly INotificationEventService _notificationEventService;
    private readonly INotificationEventServiceSync _notificationEventServiceSync;
    private readonly ISyncPrivateMessageRegistry _syncPrivateMessageRegistry;
    private readonly IEncryptionService _encryptionService;
    private readonly IApiService _apiService;
    /// <summary>
    /// Initial and maximum count of one, so at most one action passed to ExecuteInDbContextQueue
    /// runs at any moment.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

    public PrivateChatsApi(IMultiServiceSend multiServiceSend, HubConnection hubConnection, IMessageEncryption messageEncryption,
        IEncryptionService encryptionService,
        ISlackLogger slackLogger, IKeysManager keysManager, ITeldevikValidationService validationService, IChatManager chatManager, ISessionManager sessionManager, INotificationEventService notificationEventService, INotificationEventServiceSync notificationEventServiceSync, ISyncPrivateMessageRegistry syncPrivateMessageRegistry, IApiService apiService)
    {
        _keysManager = keysManager;
        _hubConnection = hubConnection;
        _apiService = apiService;
        _sessionManager = sessionManager;
        _notificationEventService = notificationEventService;
        _notificationEventServiceSync = notificationEventServiceSync;
        _validationService = validationService;
        _multiServiceSend = multiServiceSend;
        _encryptionService = encryptionService;
        _chatManager = chatManager;
        _slackLogger = slackLogger;
        _messageEncryption = messageEncryption;
        _syncPrivateMessageRegistry = syncPrivateMessageRegistry;
    }
    
    public async Task ChangeUpdatedChat(string chatId)
    {
        // Passes false to the chat manager for the given chat, then tells "messages" subscribers
        // to reload. A failure is logged and swallowed, so the returned task completes normally
        // either way.
        try
        {
            _chatManager.ChangeUpdatedChat(chatId, false);
            NotifySubscribers("messages", "Success");
        }
        catch (Exception e)
        {
            await _slackLogger.LogAsync("Error on change chat updated status: " + e.Message);
        }
    }
    
    
    public async void Subscribe(string key, System.Action<object> callback)
    {
        try
        {
            // First registration wins: a second Subscribe with an existing key is ignored rather
            // than replacing the callback. Call Unsubscribe first to swap the handler.
            if (!_callbacks.ContainsKey(key))
            {
                _callbacks[key] = callback;
            }
        }
        catch (Exception e)
        {
            await _slackLogger.LogAsync("Error on subscribe async: " + e.Message);
        }
    }

    public async void Unsubscribe(string key)
    {
        try
        {
            // Unsubscribing a key that was never registered does nothing.
            if (_callbacks.ContainsKey(key))
            {
                _callbacks.Remove(key);
            }
        }
        catch (Exception e)
        {
            await _slackLogger.LogAsync("Error on unsubscribe async: " + e.Message);
        }
    }

    public async void NotifySubscribers(string key, object data)
    {
        try
        {
            // A key with no subscriber is silently skipped. The callback runs synchronously on the
            // caller's thread, and any exception it throws is caught and logged here, so a faulty
            // subscriber cannot abort the send or sync flow that raised the notification.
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
    
    
    
    // ПРИЕМ СИГНАЛОВ

    public async Task<TeldevikResult> PrivateMessageReceived(TeldevikResult<PrivateMessage> message)
    {
        // The incoming result is checked before anything is stored. A failed result goes to the
        // validation service and produces an error result with no local write and no notification.
        try
        {
            if (!message.Success)
            {
                await _validationService.ProcessResult(message);
                return new TeldevikResult("PrivateMessageReceived. Error creating message on listener");
            }
            
            // Both "messages" and "chats" are notified, because a new message changes the open
            // conversation as well as the chat list preview.
            await _chatManager.CreateMessageAsync(message.Data);
            NotifySubscribers("messages", "Success");
            NotifySubscribers("chats", "Success");
        }
        catch (Exception e)
        {
            await _slackLogger.LogAsync("PrivateMessageReceived: " + e.Message);
            // The original exception is logged and then replaced with a generic one, so callers
            // see only this message and not the inner stack trace.
            throw new Exception("PrivateMessageReceived. Error processing the message.");
        }
        
        return new TeldevikResult();
    }
    
    public async Task<TeldevikResult> PrivateMessagesReceived(TeldevikResult<List<PrivateMessage>> messages)
    {
        try
        {
            if (!messages.Success)
            {
                await _validationService.ProcessResult(messages);
                return new TeldevikResult("PrivateMessageReceived. Error creating message on listener");
            }
            
            // Messages are stored one at a time in list order. If one throws, the earlier ones
            // stay stored, no notification is sent, and the generic exception is raised. An empty
            // list stores nothing but still notifies both keys.
            foreach (var message in messages.Data)
            {
                await _chatManager.CreateMessageAsync(message);
            }
            
            NotifySubscribers("messages", "Success");
            NotifySubscribers("chats", "Success");
        }
        catch (Exception e)
        {
            await _slackLogger.LogAsync("PrivateMessageReceived: " + e.Message);
            throw new Exception("PrivateMessageReceived. Error processing the message.");
        }
        
        return new TeldevikResult();
    }
    
    public async Task<TeldevikResult> NewPrivateChatInvite(TeldevikResult<PrivateChat> chat)
    {
        try
        {
            if (!chat.Success)
            {
                await _validationService.ProcessResult(chat);
                return new TeldevikResult("NewPrivateChatInvite. Error creating chat on listener");
            }
            
            // The invite payload becomes a new local chat; only the chat list needs refreshing,
            // since no messages were added.
            await _chatManager.CreateChatFromInviteAsync(chat.Data);
            
            NotifySubscribers("chats", "Success");
            
            return new TeldevikResult();
        }
        catch (Exception e)
        {
            await _slackLogger.LogAsync("NewPrivateChatInvite: " + e.Message);
            throw new Exception("NewPrivateChatInvite. Error creating the chat.");
        }
    }

    public async Task<TeldevikResult> PrivateChatAccepted(TeldevikResult<PrivateChat> chat)
    {
        try
        {
            if (!chat.Success)
            {
                await _validationService.ProcessResult(chat);
                return new TeldevikResult("PrivateChatAccepted. Error creating chat on listener");
            }
            
            // Same local update as PrivateChatStatusChanged and ChangeСhatStatus, all passing
            // false; CreateChat is the only caller here that passes true.
            await _chatManager.ChangeChatStatusAsync(chat.Data, false);
            
            NotifySubscribers("chats", "Success");
            
            return new TeldevikResult();
        }
        catch (Exception e)
        {
            await _slackLogger.LogAsync("PrivateChatAccepted: " + e.Message);
            throw new Exception("PrivateChatAccepted. Error creating the chat.");
        }
    }


    public async Task<TeldevikResult> PrivateChatStatusChanged(TeldevikResult<PrivateChat> chat)
    {
        try
        {
            if (!chat.Success)
            {
                await _validationService.ProcessResult(chat);
                return new TeldevikResult("PrivateChatStatusChanged. Error creating chat on listener");
            }
            
            await _chatManager.ChangeChatStatusAsync(chat.Data, false);
            
            NotifySubscribers("chats", "Success");
            
            return new TeldevikResult();
        }
        catch (Exception e)
        {
            await _slackLogger.LogAsync("PrivateChatStatusChanged: " + e.Message);
            throw new Exception("PrivateChatStatusChanged. Error creating the chat.");
        }
    }

    /// <summary>
    /// WaitAsync comes before the try, so Release runs only when the slot was actually taken. The
    /// finally block frees it even if the action throws. Without this, a failing chat sync would
    /// block every later queued action forever.
    /// </summary>
    private async Task<TeldevikResult> ExecuteInDbContextQueue(Func<Task<TeldevikResult>> action)
    {
        await _semaphore.WaitAsync();
        try
        {
            return await action();
        }
        finally
        {
            _semaphore.Release();
        }
    }

    private bool ShouldUpdateMessages(PrivateChat localChat, ChatsKeys remoteChat)
    {

        // With a known last message, messages are refetched only when the server's last message id
        // differs. For example, local last id A and remote id A gives false; remote id B gives
        // true.
        if (localChat.LastMessage != null)
        {
            return remoteChat.LastMessageId != localChat.LastMessage.Id;
        }

        // A chat with no local last message always reports that messages need updating, so
        // FetchMessagesAsync takes its full-chat branch.
        var remove = true;


        return remove;


    }
    
    

    // ОТПРАВКА СИГНАЛОВ

    public async Task<TeldevikResult> SendMessage(string message, Guid chatId, string participantPublicKey, string attachedFilePath, string? attachedFileMime, string? attachedFileName, string? attachedThumbnail)
    {
        // The text is encrypted before the local message exists, and both the plain and the
        // encrypted text are handed to the chat manager.
        try
        {
            var encryptedMessage = await _messageEncryption.EncryptMessageWithPublicKey(participantPublicKey, message);

            TeldevikResult<PrivateMessage> privateMessage;

            // The attachment path is taken only when mime, name and path are all non-null; the
            // thumbnail stays optional. Empty strings count as present.
            if (attachedFileMime != null && attachedFileName != null && attachedFilePath != null)
            {
                privateMessage = await _chatManager.CreateMessageWithFileSenderAsync(message, chatId, encryptedMessage, attachedFilePath, attachedFileMime, attachedFileName, attachedThumbnail);
            }
            else
            {
                privateMessage = await _chatManager.CreateMessageSenderAsync(message, chatId, encryptedMessage);
            }

            // A failed local creation is returned as it is, before any notification, so the UI
            // never sees a message that was not stored.
            if (!privateMessage.Success)
            {
                return privateMessage;
            }

            // The UI receives the message before any network work. The status sequence that
            // follows is SendingIsPending, then StartFileUploading and FinishFileUploading for
            // files, then BeingSent, Sending and Send. SendingIsPending is only announced and is
            // never written through ChangeMessageStateStatusAsync.
            NotifySubscribers("messages_add", privateMessage.Data);
            NotifySubscribers("chats", "Success");
            NotifySubscribers("messages_status", new MessageStatusUpdate
            {
                MessageId = privateMessage.Data.Id,
                Status = StateStatus.SendingIsPending
            });
            // Together with the later one-second wait, this puts at least two seconds between
            // creating the message and the server request.
            await Task.Delay(1000);
            
            if (attachedFileMime != null && attachedFileName != null && attachedFilePath != null)
            {
                // Each file gets its own 256-bit AES key and IV. Both are given to the upload
                // call, and afterwards each is encrypted separately with the participant's public
                // key for storage on the attachment.
                var aesKey = _encryptionService.GenerateAesKey(256);
                var iv = _encryptionService.GenerateIV();

                await _chatManager.ChangeMessageStateStatusAsync(privateMessage.Data.Id, StateStatus.StartFileUploading);
                NotifySubscribers("messages_status", new MessageStatusUpdate
                {
                    MessageId = privateMessage.Data.Id,
                    Status = StateStatus.StartFileUploading
                });
                
                var uploadResp = await _apiService.UploadEncryptedFileWithEncryptedMetaAsync<FileUploadResponse>(
                    GlobalSettings.Instance.SERVER_URL + "/Files/Upload",
                    chatId,
                    attachedFilePath,
                    attachedFileName,
                    attachedFileMime,
                    aesKey,
                    iv,
                    "private",
                    UserSettings.Instance.CURRENT_USER_ID.Value
                );

                // Returning here, or at the two checks below, ends the method with the message's
                // stored status still StartFileUploading, and the message is not sent to the
                // server.
                if (uploadResp == null ||
                    string.IsNullOrEmpty(uploadResp.SecureUrl))
                    return new TeldevikResult("File upload failed");
                
                var encryptedAESKey = await _messageEncryption.EncryptBytesWithPublicKey(participantPublicKey, aesKey);
                // The encrypted IV is passed as UpdateAttachment's last argument, next to the
                // encrypted AES key and the secure URL returned by the upload.
                var ct = await _messageEncryption.EncryptBytesWithPublicKey(participantPublicKey, iv);

                if (privateMessage.Data.Attachment == null)
                    return new TeldevikResult("Attachment entity was not created");

                var attachmentResult = await _chatManager.UpdateAttachment(privateMessage.Data.Attachment.Id,
                    uploadResp.SecureUrl,
                    encryptedAESKey,
                    ct);

                if (!attachmentResult.Success || attachmentResult.Data == null)
                    return new TeldevikResult("Failed to update attachment");

                // The attachment returned by the chat manager replaces the in-memory one.
                // LocalFilePath is set only on this object after UpdateAttachment, so the update
                // call never receives it.
                privateMessage.Data.Attachment = attachmentResult.Data;
                privateMessage.Data.Attachment.LocalFilePath = attachedFilePath;
                await _chatManager.ChangeMessageStateStatusAsync(privateMessage.Data.Id, StateStatus.FinishFileUploading);

                NotifySubscribers("messages_status", new MessageStatusUpdate
                {
                    MessageId = privateMessage.Data.Id,
                    Status = StateStatus.FinishFileUploading
                });
            }
            
            await _chatManager.ChangeMessageStateStatusAsync(privateMessage.Data.Id, StateStatus.BeingSent);
            NotifySubscribers("messages_status", new MessageStatusUpdate
            {
                MessageId = privateMessage.Data.Id,
                Status = StateStatus.BeingSent
            });

            await Task.Delay(1000);
            
            await _chatManager.ChangeMessageStateStatusAsync(privateMessage.Data.Id, StateStatus.Sending);
            NotifySubscribers("messages_status", new MessageStatusUpdate
            {
                MessageId = privateMessage.Data.Id,
                Status = StateStatus.Sending
            });

            // The DTO is built after the attachment swap, so it reflects the uploaded attachment
            // rather than the one first created.
            var privateMessageDTO = new PrivateMessageDTO(privateMessage.Data);
            
            // The single-message send passes both a method name and a route to the sender. A
            // failure goes through the validation service and leaves the stored status at Sending.
            var result = await _multiServiceSend.SendRequestMulty<PrivateMessageDTO, PrivateMessageDTO>(privateMessageDTO, "SendMessage", "/PrivateChats/SendMessage");

            if (!result.Success)
            {
                await _validationService.ProcessResult(result);
                return new TeldevikResult("Error sending message");
            }

            await _chatManager.ChangeMessageStateStatusAsync(privateMessage.Data.Id, StateStatus.Send);
            
            NotifySubscribers("messages_status", new MessageStatusUpdate
            {
                MessageId = privateMessage.Data.Id,
                Status = StateStatus.Send
            });
            
            // Clears the message from the registry whose IsProcessing check lets
            // SyncChatsWithMessages skip Created messages.
            _syncPrivateMessageRegistry.Unmark(privateMessage.Data.Id);
            _notificationEventService.Notify("events", "Message successfully sent", 30);

            return result;
        }
        catch (Exception e)
        {
            await _slackLogger.LogAsync("Exception sending message: " + e.Message);
            _notificationEventService.Notify("events", "Error while sending message", 30);
            return new TeldevikResult("Error sending message");
        }
    }

    public async Task<TeldevikResult> SendMessages(List<string> messages, Guid chatId, string participantPublicKey, string attachedFilePath, string? attachedFileMime, string? attachedFileName, string? attachedThumbnail)
    {
        try
        {
            // privateMessages gathers only messages whose local creation succeeded. Failed
            // creations are dropped silently and do not stop the loop.
            var privateMessages = new List<PrivateMessage>();
            PrivateMessage? firstMessageWithFile = null;

            if (attachedFileMime != null && attachedFileName != null && attachedFilePath != null)
            {
                // Only the first message carries the file. With three texts and a file, message
                // one gets the attachment and two and three are plain. If the first creation
                // fails, isFirst is still cleared, so no message gets the file and no upload
                // happens.
                bool isFirst = true;
                foreach (var message in messages)
                {
                    var encryptedMessage = await _messageEncryption.EncryptMessageWithPublicKey(participantPublicKey, message);
                    TeldevikResult<PrivateMessage> messageResult;
                    
                    if (isFirst)
                    {
                        messageResult = await _chatManager.CreateMessageWithFileSenderAsync(message, chatId, encryptedMessage, attachedFilePath, attachedFileMime, attachedFileName, attachedThumbnail);
                        if (messageResult.Success)
                        {
                            firstMessageWithFile = messageResult.Data;
                        }
                        isFirst = false;
                    }
                    else
                    {
                        messageResult = await _chatManager.CreateMessageSenderAsync(message, chatId, encryptedMessage);
                    }
                    if (messageResult.Success)
                    {
                        privateMessages.Add(messageResult.Data);
                    }
                }
            }
            else
            {
                foreach (var message in messages)
                {
                    var encryptedMessage = await _messageEncryption.EncryptMessageWithPublicKey(participantPublicKey, message);
                    var messageResult = await _chatManager.CreateMessageSenderAsync(message, chatId, encryptedMessage);
                    if (messageResult.Success)
                    {
                        privateMessages.Add(messageResult.Data);
                    }
                }
            }

            // The whole batch is announced at once and before any upload, even when the list is
            // empty.
            NotifySubscribers("messages_add_list", privateMessages);
            NotifySubscribers("chats", "Success");

            if (firstMessageWithFile != null)
            {
                // Same key, IV, upload and attachment update as in SendMessage, applied only to
                // the first message. An early return here also leaves the text-only messages
                // unsent.
                var aesKey = _encryptionService.GenerateAesKey(256);
                var iv = _encryptionService.GenerateIV();

                await _chatManager.ChangeMessageStateStatusAsync(firstMessageWithFile.Id, StateStatus.StartFileUploading);
                NotifySubscribers("messages_status", new MessageStatusUpdate
                {
                    MessageId = firstMessageWithFile.Id,
                    Status = StateStatus.StartFileUploading
                });
                
                var uploadResp = await _apiService.UploadEncryptedFileWithEncryptedMetaAsync<FileUploadResponse>(
                    GlobalSettings.Instance.SERVER_URL + "/Files/Upload",
                    chatId,
                    attachedFilePath,
                    attachedFileName,
                    attachedFileMime,
                    aesKey,
                    iv,
                    "private",
                    UserSettings.Instance.CURRENT_USER_ID.Value
                );

                if (uploadResp == null || string.IsNullOrEmpty(uploadResp.SecureUrl))
                    return new TeldevikResult("File upload failed");

                var encryptedAESKey = await _messageEncryption.EncryptBytesWithPublicKey(participantPublicKey, aesKey);
                var ct = await _messageEncryption.EncryptBytesWithPublicKey(participantPublicKey, iv);

                if (firstMessageWithFile.Attachment == null)
                    return new TeldevikResult("Attachment entity was not created");

                var attachmentResult = await _chatManager.UpdateAttachment(firstMessageWithFile.Attachment.Id,
                    uploadResp.SecureUrl, encryptedAESKey, ct);

                if (!attachmentResult.Success || attachmentResult.Data == null)
                    return new TeldevikResult("Failed to update attachment");

                firstMessageWithFile.Attachment = attachmentResult.Data;
                
                // This lookup updates the message object that privateMessages holds, so that the
                // DTOs built below carry the uploaded attachment.
                var messageInList = privateMessages.FirstOrDefault(x => x.Id == firstMessageWithFile.Id);
                if (messageInList != null)
                {
                    messageInList.Attachment = attachmentResult.Data;
                }
                
                await _chatManager.ChangeMessageStateStatusAsync(firstMessageWithFile.Id, StateStatus.FinishFileUploading);

                NotifySubscribers("messages_status", new MessageStatusUpdate
                {
                    MessageId = firstMessageWithFile.Id,
                    Status = StateStatus.FinishFileUploading
                });
            }

            // Each message walks through the statuses in turn with two 500 ms waits. For example,
            // four messages add at least four seconds before the single batch request.
            foreach (var privateMessage in privateMessages)
            {
                NotifySubscribers("messages_status", new MessageStatusUpdate
                {
                    MessageId = privateMessage.Id,
                    Status = StateStatus.SendingIsPending
                });
                await Task.Delay(500);

                await _chatManager.ChangeMessageStateStatusAsync(privateMessage.Id, StateStatus.BeingSent);
                NotifySubscribers("messages_status", new MessageStatusUpdate
                {
                    MessageId = privateMessage.Id,
                    Status = StateStatus.BeingSent
                });
                await Task.Delay(500);

                await _chatManager.ChangeMessageStateStatusAsync(privateMessage.Id, StateStatus.Sending);
                NotifySubscribers("messages_status", new MessageStatusUpdate
                {
                    MessageId = privateMessage.Id,
                    Status = StateStatus.Sending
                });
            }
            
            var privateMessageDTOs = privateMessages.Select(msg => new PrivateMessageDTO(msg)).ToList();

            // One request carries the whole batch. If it fails, every message keeps the stored
            // status Sending, and none is unmarked.
            var result = await _multiServiceSend.SendRequestMulty<List<PrivateMessageDTO>, List<PrivateMessageDTO>>(privateMessageDTOs, "SendMessages", "/PrivateChats/SendMessages");
            
            if (!result.Success)
            {
                await _validationService.ProcessResult(result);
                return new TeldevikResult("Error sending message");
            }

            // On success, each message is announced as Send, removed from the registry and then
            // persisted as Send; the notification comes before the write here, unlike SendMessage.
            foreach (var privateMessage in privateMessages)
            {
                NotifySubscribers("messages_status", new MessageStatusUpdate
                {
                    MessageId = privateMessage.Id,
                    Status = StateStatus.Send
                });
                _syncPrivateMessageRegistry.Unmark(privateMessage.Id);
                await _chatManager.ChangeMessageStateStatusAsync(privateMessage.Id, StateStatus.Send);
            }

            _notificationEventService.Notify("events", "Message successfully sent", 30);

            return result;
        }
        catch (Exception e)
        {
            await _slackLogger.LogAsync("Exception sending message: " + e.Message);
            _notificationEventService.Notify("events", "Error while sending message", 30);
            return new TeldevikResult("Error sending message");
        }
    }

    public async Task<TeldevikResult> SyncChatsWithMessages()
    {
        try
        {
            // Progress values go to "events_chats_page_sync" in rising order. The success path
            // emits eleven steps, from "10" to "100" and then "end", and during startup
            // NotifyWithDelay adds at least 500 ms to each.
            await NotifyWithDelay("events_chats_page_sync", "10");
            
            var chats = await _chatManager.GetChatsAsync();

            // A chat is reported if the chat itself or any of its messages is still Created. Its
            // DTO carries only the Created messages that the registry does not mark as processing,
            // so a reported chat can have an empty Messages list. chat.Messages must be non-null
            // for Any.
            var chatsWithCreatedState = chats
                .Where(chat => chat.StateStatus == StateStatus.Created  || chat.Messages.Any(m => m.StateStatus == StateStatus.Created))
                .Select(chat => new PrivateChatDTO
                {
                    Id = chat.Id,
                    RealInitiatorId = chat.RealInitiatorId,
                    Initiator = chat.Initiator,
                    InitiatorPublicKey = chat.InitiatorPublicKey,
                    RealRecipientId = chat.RealRecipientId,
                    Recipient = chat.Recipient,
                    RecipientPublicKey = chat.RecipientPublicKey,
                    Messages = chat.Messages
                        .Where(m => m.StateStatus == StateStatus.Created && !_syncPrivateMessageRegistry.IsProcessing(m.Id))
                        .Select(m => new PrivateMessageDTO(m))
                        .ToList(),

                    ParticipantPublicKey = chat.ParticipantPublicKey,
                    CreatedAt = chat.CreatedAt,
                    UpdatedAt = chat.UpdatedAt,
                    DeletedAt = chat.DeletedAt,
                    StateStatus = chat.StateStatus,
                    UpdatedChat = chat.UpdatedChat,
                    ChatOwnerId = chat.ChatOwnerId,
                    ChatStatus = chat.ChatStatus,
                })
                .ToList();
            
            await NotifyWithDelay("events_chats_page_sync", "20");
            
            // The server replies with one ChatsKeys entry per chat it wants reconciled, holding at
            // least the chat id, its status and its last message id.
            var chatsListResult = await _multiServiceSend.SendRequest<List<PrivateChatDTO>, List<ChatsKeys>>(chatsWithCreatedState, "/PrivateChats/GetAllChatsStatuses");

            if (!chatsListResult.Success)
            {
                return new TeldevikResult()
                {
                    Success = false
                };
            }

            await NotifyWithDelay("events_chats_page_sync", "30");
            await NotifyWithDelay("events_chats_page_sync", "40");

            // Local state is marked as synced only after the server accepts the report, and only
            // for the chats and messages sent in chatsWithCreatedState.
            await _chatManager.SyncLocalStateToSyncedAsync(chatsWithCreatedState);

            // A successful reply with no data means nothing needs reconciling, so progress jumps
            // to completion and the call reports success.
            if (chatsListResult?.Data == null)
            {
                await NotifyWithDelay("events_chats_page_sync", "80");
                await NotifyWithDelay("events_chats_page_sync", "90");
                await NotifyWithDelay("events_chats_page_sync", "100");
                await NotifyWithDelay("events_chats_page_sync", "end");
                
                return new TeldevikResult()
                {
                    Success = true
                };
            }

            var chatsList = chatsListResult.Data; // List<ChatsKeys>
                                           
            // Chats are read again after the synced-state write so that the lookup reflects it.
            // ToDictionary throws on a duplicate Id, which would land in the catch below.
            var localChats = await _chatManager.GetChatsAsync();
            var localChatsDict = localChats.ToDictionary(c => c.Id); 
            
            await NotifyWithDelay("events_chats_page_sync", "50");
            await NotifyWithDelay("events_chats_page_sync", "60");
            
            // All tasks start together, but ExecuteInDbContextQueue lets only one run at a time. A
            // chat missing locally is created, and a known one is updated. Each result is ignored,
            // so one chat's failure does not stop the others.
            await Task.WhenAll(
                chatsList.Select(remoteChat => 
                    ExecuteInDbContextQueue(async () =>
                    {
                        if (!localChatsDict.TryGetValue(remoteChat.ChatId, out var localChat))
                        {
                            return await SyncCreateChatAsync(remoteChat);
                        }
                        return await SyncUpdateChatAsync(localChat, remoteChat);
                    })
                ).ToList()
            );

            
            await NotifyWithDelay("events_chats_page_sync", "70");
            await NotifyWithDelay("events_chats_page_sync", "80");
            await NotifyWithDelay("events_chats_page_sync", "90");
                
            await NotifyWithDelay("events_chats_page_sync", "100");
                
            await NotifyWithDelay("events_chats_page_sync", "end");
            
            NotifySubscribers("chats", "Success");
            NotifySubscribers("messages", "Success");

            return new TeldevikResult()
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            // "end" is sent from the error path too, so whatever shows the progress can finish.
            await NotifyWithDelay("events_chats_page_sync", "end");
            await _slackLogger.LogAsync("Error while syncing chats: " + ex.Message);
            _notificationEventService.Notify("events", "Error while syncing chats", 30);
            return new TeldevikResult()
            {
                Success = false
            };
        }
    }
    
    private async Task<TeldevikResult> SyncCreateChatAsync(ChatsKeys remoteChat)
    {
        try
        {
            // Sync creation needs a signed-in user because the initiator check below compares
            // against that user id.
            if (UserSettings.Instance.CURRENT_USER_ID == null)
                return new TeldevikResult("Unauthed.");

            var chatResult = await _multiServiceSend.SendRequest<SearchBy<Guid>, PrivateChat>(
                new SearchBy<Guid>(remoteChat.ChatId),
                "/PrivateChats/FindChatById"
            );

            if (!chatResult.Success)
            {
                await _validationService.ProcessResult(chatResult);
                return new TeldevikResult() { Success = false };
            }

            var serverChat = chatResult.Data;

            // Only chats still in the Created state that another user started are stored, which
            // are invitations to this user. Any other unknown chat is skipped, yet the method
            // still reports success.
            if (serverChat.ChatStatus == ChatStatus.Created && 
                serverChat.RealInitiatorId != UserSettings.Instance.CURRENT_USER_ID)
            {
                await _chatManager.CreateChatOfflineAsync(serverChat);
            }

            _notificationEventService.Notify("events", "Successfully created chats on sync", 30);
            return new TeldevikResult() { Success = true };
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Error creating chat during synchronization: " + ex.Message);
            _notificationEventService.Notify("events", "Error while creating chat on sync", 30);
            return new TeldevikResult() { Success = false };
        }
    }
    
    private async Task<TeldevikResult> SyncUpdateChatAsync(PrivateChat localChat, ChatsKeys remoteChat)
    {
        try
        {
            var needMessagesUpdate = false;

            // A full chat fetch happens only when the status differs. Messages is nulled before
            // UpdateChatAsync so the chat update does not carry messages, and messages are fetched
            // separately below.
            if (localChat.ChatStatus != remoteChat.ChatStatus)
            {
                var chatResult = await _multiServiceSend.SendRequest<SearchBy<Guid>, PrivateChat>(new SearchBy<Guid>(remoteChat.ChatId), "/PrivateChats/FindChatById");

                if (!chatResult.Success)
                {
                    await _validationService.ProcessResult(chatResult);
                    return new TeldevikResult() { Success = false };
                }

                chatResult.Data.Messages = null;
                // A chat that has just become Approved always gets its messages fetched, whatever
                // ShouldUpdateMessages would say.
                needMessagesUpdate = chatResult.Data.ChatStatus == ChatStatus.Approved;

                await _chatManager.UpdateChatAsync(chatResult.Data);
            }

            if (needMessagesUpdate || ShouldUpdateMessages(localChat, remoteChat))
            {
                var fetchedMessages = await FetchMessagesAsync(localChat, remoteChat);

                // A null result means the fetch failed, and the chat update above is kept even so.
                if (fetchedMessages != null)
                {
                    await _chatManager.UpdateMessagesAsync(fetchedMessages);
                }
            }

            _notificationEventService.Notify("events", "Successfully updated chats on sync", 30);
            return new TeldevikResult() { Success = true };
        }
        catch (Exception ex)
        {
            _notificationEventService.Notify("events", "Error on updating chats on sync", 30);
            await _slackLogger.LogAsync("Error updating chat during synchronization: " + ex.Message);
            return new TeldevikResult() { Success = false };
        }
    }

    private async Task<List<PrivateMessage>?> FetchMessagesAsync(PrivateChat localChat, ChatsKeys remoteChat)
    {
        try
        {
            // With a last message, only the messages after its id are requested. Otherwise the
            // whole chat is fetched and its messages returned. A failed request yields null, while
            // an exception is logged and rethrown to SyncUpdateChatAsync's catch.
            if (localChat.LastMessage != null)
            {
                var request = new FindChatWithMessagesAfterById
                {
                    ChatId = localChat.Id,
                    MeasageId = localChat.LastMessage.Id
                };

                var result2 = await _multiServiceSend
                    .SendRequest<FindChatWithMessagesAfterById, PrivateChat>(
                        request,
                        "/PrivateChats/FindChatWithMessagesAfterById");

                if (!result2.Success)
                {
                    _notificationEventService.Notify("events", "Error creating chat", 30);
                    return null;
                }

                _notificationEventService.Notify("events", "Successfully fetched messages", 30);
                return result2.Data?.Messages;
            }
            
            var result = await _multiServiceSend
                .SendRequest<SearchBy<Guid>, PrivateChat>(
                    new SearchBy<Guid>(remoteChat.ChatId),
                    "/PrivateChats/FindChatById");

            _notificationEventService.Notify("events", "Successfully fetched messages", 30);
            
            if (!result.Success)
            {
                _notificationEventService.Notify("events", "Error creating chat", 30);
                return null;
            }
            
            _notificationEventService.Notify("events", "Successfully fetched messages", 30);
            return result.Data.Messages;
        }
        catch (Exception e)
        {
            _notificationEventService.Notify("events", "Error while fetching messages", 30);
            await _slackLogger.LogAsync("Error while fetching messages: " + e.Message);
            throw;
        }
    }
    
    public async Task<TeldevikResult> CreateChat(string userName)
    {
        try
        {
            // The user must exist on the server; either a failed lookup or a null user ends the
            // call with Success = false before any key is generated.
            var userExists = await _multiServiceSend.SendRequest<SearchBy<string>, UserModel>(
                new SearchBy<string>(userName),
                "/Users/FindUserByUsername"
            );
        
            if (!userExists.Success)
            {
                _notificationEventService.Notify("events", "Error creating chat", 30);
                await _validationService.ProcessResult(userExists);
                return new TeldevikResult()
                {
                    Success = false
                };
            }

            if (userExists.Data == null)
            {
                return new TeldevikResult()
                {
                    Success = false
                };
            }

            var authorizedToken = await SecureStorage.GetAsync("auth");
        
            (var keyB, var privateKeyB) = await _keysManager.GenerateKeysAsync();
        
            // A fresh key pair is generated per chat. The chat manager receives both parts along
            // with the found user, and the chat is stored locally and shown before the server
            // hears of it.
            var privateChat = await _chatManager.CreateChatAsync(privateKeyB, keyB, userExists.Data);
        
            if (!privateChat.Success)
            {
                await _validationService.ProcessResult(privateChat);
                return privateChat;
            }
            
            NotifySubscribers("chats", "Success");

            var result = await _multiServiceSend.SendRequest<PrivateChat, PrivateChat>(privateChat.Data, "/PrivateChats/CreateChat");

            if (!result.Success)
            {
                await _validationService.ProcessResult(result);
                _notificationEventService.Notify("events", "Error creating chat", 30);
            }
            else
            {
                // The server's version of the chat replaces the local status, passing true, unlike
                // every other caller here.
                await _chatManager.ChangeChatStatusAsync(result.Data, true);
                _notificationEventService.Notify("events", "Successfully created chat", 30);
            }
            
            return new TeldevikResult()
            {
                Success = true
            };
        }
        catch (Exception e)
        {
            _notificationEventService.Notify("events", "Error creating chat", 30);
            await _slackLogger.LogAsync("Error creating chat: " + e.Message);
            throw new Exception("Error creating the chat.");
        }
    }

    
    
    
    public async Task<TeldevikResult> AcceptChat(Guid chatId)
    {
        try
        {
            (var keyA, var privateKeyA) = await _keysManager.GenerateKeysAsync();
        
            // The acceptor generates its own key pair. Only the public half goes to the server
            // with this user's id and device id, and the private half is kept locally through
            // AcceptChatAsync once the server confirms.
            var acceptChat = new AcceptChat()
            {
                ChatId = chatId,
                RecipientId = UserSettings.Instance.CURRENT_USER_ID.Value,
                RecipientPublicKey = keyA,
                InteractionDeviceId = UserSettings.Instance.DEVICE_ID,
            };
        
            var result = await _multiServiceSend.SendRequest<AcceptChat, PrivateChat>(acceptChat, "/PrivateChats/AcceptChat");

            if (!result.Success)
            {
                await _validationService.ProcessResult(result);
                _notificationEventService.Notify("events", "Error accepting chat", 30);
                return new TeldevikResult("Error updating chat.");
            }
            
            await _chatManager.AcceptChatAsync(result.Data, privateKeyA);
            _notificationEventService.Notify("events", "Chat accepted successfully", 30);
            NotifySubscribers("chats", "Success");
            
            return result;
        }
        catch (Exception e)
        {
            _notificationEventService.Notify("events", "Error accepting chat", 30);
            return new TeldevikResult("Error updating chat.");
        }
    }
    
    public async Task<TeldevikResult> ChangeСhatStatus(Guid chatId, ChatStatus status, string action)
    {
        // No try/catch here, so any exception from building the request or sending it propagates
        // to the caller.
        var changeChatStatus = new ChangeСhatStatus()
        {
            ChatId = chatId,
            UserId = UserSettings.Instance.CURRENT_USER_ID.Value,
            ChatStatus = status,
            InteractionDeviceId = UserSettings.Instance.DEVICE_ID,
        };
        
        var result = await _multiServiceSend.SendRequest<ChangeСhatStatus, PrivateChat>(changeChatStatus, "/PrivateChats/ChangeСhatStatus");
        
        if (!result.Success)
        {
            _notificationEventService.Notify("events", "Error changing chat status", 30);
            await _validationService.ProcessResult(result);
            return new TeldevikResult("Error updating chat status.");
        }
        
        _notificationEventService.Notify("events", "Successful changing chat status", 30);
        // The server's returned chat, not the requested status, is what gets stored locally.
        await _chatManager.ChangeChatStatusAsync(result.Data, false);
        NotifySubscribers("chats", "Success");
        return result;
    }

    // Метод Notify с задержкой
    
    private async Task NotifyWithDelay(string key, string value, int delay = 500)
    {
        // The synchronous notification is always awaited first. The yield and delay apply only
        // until AppStateTracker reports that the startup sync has ended, so later syncs run
        // without the pauses.
        await _notificationEventServiceSync.Notify(key, value, 30);
        
        if (!AppStateTracker.Instance.OnStartSyncEnd)
        {
            await Task.Yield();  // Даем потоку уступить UI
            await Task.Delay(delay); // Задержка
        }
    }
    
    
    
    // ЗАВЕРШЕНИЕ ПРОГРАММЫ
    
    // Закрытие SignalR подключения
    public async ValueTask DisposeAsync()
    {
        // Only the hub connection is released here; the semaphore and the callback table are left
        // as they are.
        if (_hubConnection != null)
        {
            _slackLogger.LogAsync("closed page");
            await _hubConnection.DisposeAsync();
        }
    }
}
