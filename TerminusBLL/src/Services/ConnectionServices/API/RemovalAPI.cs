/*
 * Coordinates deletion of private and group chats and their messages between the local store and
 * the server, and tells subscribers about each change through string-keyed callbacks. The On*
 * handlers take a removal result produced elsewhere, record it as a local removal event through
 * the removal service, and then delete the matching local data. The Delete* methods run the other
 * way: they mark the item as being removed, record an event, send it through the multi-service
 * sender, and then either delete locally or restore the earlier status. SyncRemovalEvents pulls
 * events from the server, keeps the ones the removal service saves as new, and replays them
 * through ApplyRemovalEvent. Every path reaches subscribers only through NotifySubscribers, so a
 * key with no registered callback is skipped.
 */
using Microsoft.AspNetCore.SignalR.Client;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using Terminus.BLL.Interfaces.Encryption;
using Terminus.BLL.Interfaces;
using Terminus.DAL.Models.App.Enums;
using Terminus.DAL.Models.DataBaseModels.Enums;
using Terminus.DAL.Models.LocalModels.ChatStatus;
using Terminus.DAL.Models.LocalModels.MessageStatus;
using Terminus.DAL.Models.LocalModels.RemovalEvent;
using Teldevik.Infrastructure;
using Terminus.DAL.Models.DataBaseModels.RemovalEvent;
using System.Linq;

namespace Terminus.BLL.Services.ConnectionServices.API
{
    /// <summary>
    /// The notification keys used here are privateMessages_remove, privateMessages_status,
    /// privateChat_status, chats, groupMessages_remove, groupRMessages_status, groupChat_status and
    /// groupChats. The remove keys carry a RemovalEvent, the status keys carry a
    /// MessageStatusUpdate or ChatStatusUpdate, and chats and groupChats carry the string Success.
    /// </summary>
    public class RemovalAPI
    {
        private HubConnection _hubConnection;
        private readonly IMultiServiceSend _multiServiceSend;
        private readonly ITeldevikValidationService _validationService;
        private readonly IChatManager _chatManager;
        private readonly IGroupChatManager _groupChatManager;
        private readonly ISlackLogger _slackLogger;
        private readonly IApiService _apiService;
        private readonly IEncryptionService _encryptionService;
        private readonly INotificationEventService _notificationEventService;
        private readonly IRemovalService _removalService;
        /// <summary>
        /// Maps a notification key to a single callback and is shared by Subscribe, Unsubscribe and
        /// NotifySubscribers; a key holds at most one callback at a time.
        /// </summary>
        private readonly Dictionary<string, Action<object>> _callbacks = new Dictionary<string, Action<object>>();

        /// <summary>
        /// Only stores the given services; no work or hub registration happens here.
        /// </summary>
        public RemovalAPI(
            HubConnection hubConnection, 
            IMultiServiceSend multiServiceSend,
            ITeldevikValidationService validationService,
            IChatManager chatManager,
            IGroupChatManager groupChatManager,
            ISlackLogger slackLogger,
            IApiService apiService,
            IEncryptionService encryptionService,
            INotificationEventService notificationEventService,
            IRemovalService removalService
            )
        {
            _hubConnection = hubConnection;
            _multiServiceSend = multiServiceSend;
            _validationService = validationService;
            _chatManager = chatManager;
            _groupChatManager = groupChatManager;
            _slackLogger = slackLogger;
            _apiService = apiService;
            _encryptionService = encryptionService;
            _notificationEventService = notificationEventService;
            _removalService = removalService;
        }

        /// <summary>
        /// Handles an incoming removal of one private message. e.Data.MessageId must be set: if it
        /// is null, .Value throws, and the catch logs the error and returns the exception message
        /// as an error result.
        /// </summary>
        public async Task<TeldevikResult<RemovalEvent>> OnPrivateMessageDeleted(TeldevikResult<RemovalEvent> e)
        {
            try
            {
                // When e is unsuccessful, e.Data is never read, so a null payload is acceptable on
                // this branch.
                if (!e.Success) 
                { 
                    await _validationService.ProcessResult(e); 
                    return new TeldevikResult<RemovalEvent>();
                }

                // The event is recorded before the local delete, so if recording fails the local
                // message stays and no subscriber is told it was removed.
                var newEvent = await _removalService.CreateEvent(e.Data.ChatId, e.Data.MessageId.Value, e.Data.EventType);

                if (!newEvent.Success) 
                {
                    await _slackLogger.LogAsync($"Error on OnPrivateMessageDeleted event creation");
                    return new TeldevikResult<RemovalEvent>($"OnPrivateMessageDeleted event creation failed");
                }

                await _chatManager.DeletePrivateChatMessage(e.Data.ChatId, e.Data.MessageId.Value);
                // Subscribers get the newly created event rather than the incoming one, so they
                // see what the removal service stored.
                NotifySubscribers("privateMessages_remove", newEvent.Data);
            }
            catch (Exception ex)
            {
                // Any exception ends up here, including one from the local delete after the event
                // was already recorded; the recorded event is left as it is.
                await _slackLogger.LogAsync($"Error on OnPrivateMessageDeleted" + ex.Message);
                return new TeldevikResult<RemovalEvent>(ex.Message);
            }
            return new TeldevikResult<RemovalEvent>();
        }

        /// <summary>
        /// Follows the same flow as OnPrivateMessageDeleted, but for a whole private chat. The
        /// event carries a null message id, and subscribers on chats receive the string Success
        /// instead of the event.
        /// </summary>
        public async Task<TeldevikResult<RemovalEvent>> OnPrivateChatDeleted(TeldevikResult<RemovalEvent> e)
        {
            try
            {
                if (!e.Success)
                {
                    await _validationService.ProcessResult(e);
                    return new TeldevikResult<RemovalEvent>();
                }

                var newEvent = await _removalService.CreateEvent(e.Data.ChatId, null, e.Data.EventType);
                if (!newEvent.Success)
                {
                    await _slackLogger.LogAsync($"Error on OnPrivateChatDeleted event creation");
                    return new TeldevikResult<RemovalEvent>($"OnPrivateChatDeleted event creation failed");
                }

                await _chatManager.DeletePrivateChat(e.Data.ChatId);
                NotifySubscribers("chats", "Success");
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync($"Error on OnPrivateMessageDeleted" + ex.Message);
                return new TeldevikResult<RemovalEvent>(ex.Message);
            }
            return new TeldevikResult<RemovalEvent>();
        }

        /// <summary>
        /// Clears the messages of a private chat while keeping the chat; otherwise it matches
        /// OnPrivateChatDeleted, including the chats notification with Success.
        /// </summary>
        public async Task<TeldevikResult<RemovalEvent>> OnPrivateChatMessagesDeleted(TeldevikResult<RemovalEvent> e)
        {
            try
            {
                if (!e.Success)
                {
                    await _validationService.ProcessResult(e);
                    return new TeldevikResult<RemovalEvent>();
                }

                var newEvent = await _removalService.CreateEvent(e.Data.ChatId, null, e.Data.EventType);
                if (!newEvent.Success)
                {
                    await _slackLogger.LogAsync($"Error on OnPrivateChatMessagesDeleted event creation");
                    return new TeldevikResult<RemovalEvent>($"OnPrivateChatMessagesDeleted event creation failed");
                }

                await _chatManager.DeletePrivateChatMessages(e.Data.ChatId);
                NotifySubscribers("chats", "Success");
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync($"Error on OnPrivateMessageDeleted" + ex.Message);
                return new TeldevikResult<RemovalEvent>(ex.Message);
            }
            return new TeldevikResult<RemovalEvent>();
        }

        /// <summary>
        /// Group counterpart of OnPrivateMessageDeleted that uses the group chat manager and the
        /// groupMessages_remove key. MessageId must be non-null for the same reason.
        /// </summary>
        public async Task<TeldevikResult<RemovalEvent>> OnGroupChatMessageDeleted(TeldevikResult<RemovalEvent> e)
        {
            try
            {
                if (!e.Success)
                {
                    await _validationService.ProcessResult(e);
                    return new TeldevikResult<RemovalEvent>();
                }

                var newEvent = await _removalService.CreateEvent(e.Data.ChatId, e.Data.MessageId.Value, e.Data.EventType);

                if (!newEvent.Success)
                {
                    await _slackLogger.LogAsync($"Error on OnGroupChatMessageDeleted event creation");
                    return new TeldevikResult<RemovalEvent>($"OnGroupChatMessageDeleted event creation failed");
                }

                await _groupChatManager.DeleteGroupChatMessage(e.Data.ChatId, e.Data.MessageId.Value);
                NotifySubscribers("groupMessages_remove", newEvent.Data);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync($"Error on OnPrivateMessageDeleted" + ex.Message);
                return new TeldevikResult<RemovalEvent>(ex.Message);
            }
            return new TeldevikResult<RemovalEvent>();
        }

        /// <summary>
        /// Deletes a whole group chat locally after recording the event; subscribers on groupChats
        /// receive Success.
        /// </summary>
        public async Task<TeldevikResult<RemovalEvent>> OnGroupChatDeleted(TeldevikResult<RemovalEvent> e)
        {
            try
            {
                if (!e.Success)
                {
                    await _validationService.ProcessResult(e);
                    return new TeldevikResult<RemovalEvent>();
                }

                var newEvent = await _removalService.CreateEvent(e.Data.ChatId, null, e.Data.EventType);

                if (!newEvent.Success)
                {
                    await _slackLogger.LogAsync($"Error on OnGroupChatChatDeleted event creation");
                    return new TeldevikResult<RemovalEvent>($"OnGroupChatChatDeleted event creation failed");
                }

                await _groupChatManager.DeleteGroupChat(e.Data.ChatId);
                NotifySubscribers("groupChats", "Success");
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync($"Error on OnPrivateMessageDeleted" + ex.Message);
                return new TeldevikResult<RemovalEvent>(ex.Message);
            }
            return new TeldevikResult<RemovalEvent>();
        }

        /// <summary>
        /// Clears a group chat's messages after recording the event. groupChats gets the same
        /// Success payload as a full group chat deletion, so the payload alone does not tell the
        /// two apart.
        /// </summary>
        public async Task<TeldevikResult<RemovalEvent>> OnGroupChatMessagesDeleted(TeldevikResult<RemovalEvent> e)
        {
            try
            {
                if (!e.Success)
                {
                    await _validationService.ProcessResult(e);
                    return new TeldevikResult<RemovalEvent>();
                }

                var newEvent = await _removalService.CreateEvent(e.Data.ChatId, null, e.Data.EventType);

                if (!newEvent.Success)
                {
                    await _slackLogger.LogAsync($"Error on OnGroupChatMessagesDeleted event creation");
                    return new TeldevikResult<RemovalEvent>($"OnGroupChatMessagesDeleted event creation failed");
                }

                await _groupChatManager.DeleteGroupChatMessages(e.Data.ChatId);
                NotifySubscribers("groupChats", "Success");
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync($"Error on OnPrivateMessageDeleted" + ex.Message);
                return new TeldevikResult<RemovalEvent>(ex.Message);
            }
            return new TeldevikResult<RemovalEvent>();
        }

        /// <summary>
        /// Starts deleting a private message from this client. The message is marked Removing and
        /// subscribers are told; then an event is recorded and sent, and the server's answer
        /// decides whether the local copy is deleted or set back to Success. Both ids must be
        /// non-null. Failures are logged and rolled back rather than returned, and the only return
        /// statement gives the parameterless result.
        /// </summary>
        public async Task<TeldevikResult> DeletePrivateChatMessage(Guid? chatId, Guid? messageId)
        {
            try
            {
                // Marking Removing before any network call lets subscribers see a pending state
                // while the request is in flight; each failure path below sets it back to Success.
                await _chatManager.ChangeMessageStateStatusAsync(messageId.Value, StateStatus.Removing);
                NotifySubscribers("privateMessages_status", new MessageStatusUpdate { 
                    MessageId = messageId.Value, 
                    Status = StateStatus.Removing
                });

                var newEvent = await _removalService.CreateEvent(chatId.Value, messageId.Value, RemovalEventType.OnPrivateMessageDeleted);
                // Throwing here sends a failed event creation into the catch, which restores
                // Success and logs, so no unrecorded removal is ever sent.
                if (!newEvent.Success) { throw new InvalidOperationException("Private message removal event creation failed"); }
                // Sends the recorded event under the DeletePrivateChatMessage name and path, and
                // expects a RemovalEvent back.
                var resp = await _multiServiceSend.SendRequestMulty<RemovalEvent, RemovalEvent>(newEvent.Data, "DeletePrivateChatMessage", "/Removal/DeletePrivateChatMessage");

                // A refused request leaves the message in place: the validation service handles
                // the result and the status goes back to Success, the settled non-removing state.
                if (!resp.Success)
                {
                    await _validationService.ProcessResult(resp);
                    await _chatManager.ChangeMessageStateStatusAsync(messageId.Value, StateStatus.Success);
                    NotifySubscribers("privateMessages_status", new MessageStatusUpdate
                    {
                        MessageId = messageId.Value,
                        Status = StateStatus.Success
                    });
                }
                else
                {
                    // The local message is deleted, and the event passed to
                    // privateMessages_remove, only after the server accepts.
                    await _chatManager.DeletePrivateChatMessage(chatId.Value, messageId.Value);
                    NotifySubscribers("privateMessages_remove", newEvent.Data);
                }
            }
            catch (Exception ex)
            {
                // Rollback for an exception from the status change, the event creation or the
                // send. The message is set to Success whatever its status was before Removing.
                await _chatManager.ChangeMessageStateStatusAsync(messageId.Value, StateStatus.Success);
                NotifySubscribers("privateMessages_status", new MessageStatusUpdate
                {
                    MessageId = messageId.Value,
                    Status = StateStatus.Success
                });
                await _slackLogger.LogAsync($"Removing private chat message" + ex.Message);
            }
            return new TeldevikResult();
        }

        /// <summary>
        /// Deletes a private chat from this client. Unlike the message variant, it keeps the status
        /// that ChangeChatStatusAsync returns and writes that exact status back if the server
        /// refuses or an exception occurs.
        /// </summary>
        public async Task<TeldevikResult> DeletePrivateChat(Guid chatId)
        {
            // Starts as ChatStatus.Empty, so if the first status change throws, the catch writes
            // Empty to the chat.
            ChatStatus previousChatStatus = ChatStatus.Empty;
            try
            {
                ChatStatus chatStatus = await _chatManager.ChangeChatStatusAsync(chatId, ChatStatus.Removing);
                NotifySubscribers("privateChat_status", new ChatStatusUpdate
                {
                    ChatId = chatId,
                    Status = ChatStatus.Removing
                });

                // The status returned by the Removing change is assigned only after the first
                // notification, and it becomes the rollback target for both failure paths below.
                previousChatStatus = chatStatus;

                var newEvent = await _removalService.CreateEvent(chatId, null, RemovalEventType.OnPrivateChatDeleted);
                if (!newEvent.Success) { throw new InvalidOperationException("Private chat removal event creation failed"); }
                // Sends the recorded OnPrivateChatDeleted event under the DeletePrivateChat name
                // and path.
                var resp = await _multiServiceSend.SendRequestMulty<RemovalEvent, RemovalEvent>(newEvent.Data, "DeletePrivateChat", "/Removal/DeletePrivateChat");

                if (!resp.Success)
                {
                    await _validationService.ProcessResult(resp);
                    await _chatManager.ChangeChatStatusAsync(chatId, previousChatStatus);
                    NotifySubscribers("privateChat_status", new ChatStatusUpdate
                    {
                        ChatId = chatId,
                        Status = previousChatStatus
                    });
                }
                else
                {
                    // On success the chat is deleted locally and only chats is notified; no
                    // privateChat_status reset is sent on this branch.
                    await _chatManager.DeletePrivateChat(chatId);
                    NotifySubscribers("chats", "Success");
                }
            }
            catch (Exception ex)
            {
                // On any exception, restores the remembered status and tells privateChat_status
                // subscribers before logging.
                await _chatManager.ChangeChatStatusAsync(chatId, previousChatStatus);
                NotifySubscribers("privateChat_status", new ChatStatusUpdate
                {
                    ChatId = chatId,
                    Status = previousChatStatus
                });

                await _slackLogger.LogAsync($"Removing private chat" + ex.Message);
            }
            return new TeldevikResult();
        }

        /// <summary>
        /// Clears a private chat's messages but keeps the chat. The chat is marked
        /// RemovingMessages, the event is recorded and sent, and only an accepted request deletes
        /// the local messages. Unlike DeletePrivateChat, the chats notification and the status
        /// restore run on both outcomes, because the chat remains in either case.
        /// </summary>
        public async Task<TeldevikResult> DeletePrivateChatMessages(Guid chatId)
        {
            ChatStatus previousChatStatus = ChatStatus.Empty;
            try
            {
                ChatStatus chatStatus = await _chatManager.ChangeChatStatusAsync(chatId, ChatStatus.RemovingMessages); 
                NotifySubscribers("privateChat_status", new ChatStatusUpdate
                {
                    ChatId = chatId,
                    Status = ChatStatus.RemovingMessages
                });

                previousChatStatus = chatStatus;

                var newEvent = await _removalService.CreateEvent(chatId, null, RemovalEventType.OnPrivateChatMessagesDeleted);
                if (!newEvent.Success) { throw new InvalidOperationException("Private chat messages removal event creation failed"); }
                var resp = await _multiServiceSend.SendRequestMulty<RemovalEvent, RemovalEvent>(newEvent.Data, "DeletePrivateChatMessages", "/Removal/DeletePrivateChatMessages");

                // A refused request only goes to the validation service; the local messages stay,
                // and the code falls through to the same notifications as success.
                if (!resp.Success) { await _validationService.ProcessResult(resp); }
                else
                {
                    await _chatManager.DeletePrivateChatMessages(chatId);
                }
                NotifySubscribers("chats", "Success");
                // The chat returns to the status it had before RemovingMessages, whether its
                // messages were removed or kept.
                await _chatManager.ChangeChatStatusAsync(chatId, previousChatStatus);
                NotifySubscribers("privateChat_status", new ChatStatusUpdate
                {
                    ChatId = chatId,
                    Status = previousChatStatus
                });
            }
            catch (Exception ex)
            {
                await _chatManager.ChangeChatStatusAsync(chatId, previousChatStatus);
                NotifySubscribers("privateChat_status", new ChatStatusUpdate
                {
                    ChatId = chatId,
                    Status = previousChatStatus
                });

                await _slackLogger.LogAsync($"Removing private chat messages" + ex.Message);
            }
            return new TeldevikResult();
        }
        /// <summary>
        /// Group counterpart of DeletePrivateChatMessage, with non-nullable ids. Status updates go
        /// to the groupRMessages_status key while the removal goes to groupMessages_remove, so a
        /// subscriber needs both keys to follow the whole lifecycle.
        /// </summary>
        public async Task<TeldevikResult> DeleteGroupChatMessage(Guid chatId, Guid messageId)
        {
            try
            {
                await _groupChatManager.ChangeMessageStateStatusAsync(messageId, StateStatus.Removing);
                NotifySubscribers("groupRMessages_status", new MessageStatusUpdate
                {
                    MessageId = messageId,
                    Status = StateStatus.Removing
                });

                // A failed event creation throws into the catch, so nothing is sent and the
                // message returns to Success.
                var newEvent = await _removalService.CreateEvent(chatId, messageId, RemovalEventType.OnGroupChatMessageDeleted);
                if (!newEvent.Success) { throw new InvalidOperationException("Group message removal event creation failed"); }
                var resp = await _multiServiceSend.SendRequestMulty<RemovalEvent, RemovalEvent>(newEvent.Data, "DeleteGroupChatMessage", "/Removal/DeleteGroupChatMessage");

                if (!resp.Success)
                {
                    await _validationService.ProcessResult(resp);
                    await _groupChatManager.ChangeMessageStateStatusAsync(messageId, StateStatus.Success);
                    NotifySubscribers("groupRMessages_status", new MessageStatusUpdate
                    {
                        MessageId = messageId,
                        Status = StateStatus.Success
                    });
                }
                else
                {
                    // The local delete and the groupMessages_remove notification happen only after
                    // the server accepts.
                    await _groupChatManager.DeleteGroupChatMessage(chatId, messageId);
                    NotifySubscribers("groupMessages_remove", newEvent.Data);
                }
            }
            catch (Exception ex)
            {
                // On any exception, resets the message to Success through the group manager and
                // notifies groupRMessages_status.
                await _groupChatManager.ChangeMessageStateStatusAsync(messageId, StateStatus.Success);
                NotifySubscribers("groupRMessages_status", new MessageStatusUpdate
                {
                    MessageId = messageId,
                    Status = StateStatus.Success
                });

                await _slackLogger.LogAsync($"Removing group chat message" + ex.Message);
            }
            return new TeldevikResult();
        }

        /// <summary>
        /// Deletes a group chat from this client and keeps its earlier status for rollback, as
        /// DeletePrivateChat does. The groupChats notification with Success is sent after both a
        /// refused and an accepted request.
        /// </summary>
        public async Task<TeldevikResult> DeleteGroupChat(Guid chatId)
        {
            ChatStatus previousChatStatus = ChatStatus.Empty;
            try
            {
                ChatStatus chatStatus = await _groupChatManager.ChangeChatStatusAsync(chatId, ChatStatus.Removing);
                NotifySubscribers("groupChat_status", new ChatStatusUpdate
                {
                    ChatId = chatId,
                    Status = ChatStatus.Removing
                });

                previousChatStatus = chatStatus;
                // Waits one second between publishing Removing and creating the event, so every
                // call that gets this far takes at least that long.
                await Task.Delay(1000);
                var newEvent = await _removalService.CreateEvent(chatId, null, RemovalEventType.OnGroupChatDeleted);
                if (!newEvent.Success) { throw new InvalidOperationException("Group chat removal event creation failed"); }
                var resp = await _multiServiceSend.SendRequestMulty<RemovalEvent, RemovalEvent>(newEvent.Data, "DeleteGroupChat", "/Removal/DeleteGroupChat");

                if (!resp.Success)
                {
                    await _validationService.ProcessResult(resp);
                    // On refusal the remembered status is written back and published, in addition
                    // to the groupChats notification below.
                    await _groupChatManager.ChangeChatStatusAsync(chatId, previousChatStatus);
                    NotifySubscribers("groupChat_status", new ChatStatusUpdate
                    {
                        ChatId = chatId,
                        Status = previousChatStatus
                    });
                }
                else 
                { 
                    // On acceptance the group chat is deleted locally, with no groupChat_status
                    // reset.
                    await _groupChatManager.DeleteGroupChat(chatId); 
                }
                NotifySubscribers("groupChats", "Success");
            }
            catch (Exception ex)
            {
                // On an exception groupChats is not notified; only the status rollback, its
                // notification and the log happen.
                await _groupChatManager.ChangeChatStatusAsync(chatId, previousChatStatus);

                NotifySubscribers("groupChat_status", new ChatStatusUpdate
                {
                    ChatId = chatId,
                    Status = previousChatStatus
                });

                await _slackLogger.LogAsync($"Removing group chat" + ex.Message);
            }
            return new TeldevikResult();
        }

        /// <summary>
        /// Clears a group chat's messages while keeping the chat, step for step like
        /// DeletePrivateChatMessages but on the group manager. It has the same one-second wait as
        /// DeleteGroupChat and uses the groupChat_status and groupChats keys.
        /// </summary>
        public async Task<TeldevikResult> DeleteGroupChatMessages(Guid chatId)
        {
            ChatStatus previousChatStatus = ChatStatus.Empty;
            try
            {
                ChatStatus chatStatus = await _groupChatManager.ChangeChatStatusAsync(chatId, ChatStatus.RemovingMessages);
                
                NotifySubscribers("groupChat_status", new ChatStatusUpdate
                {
                    ChatId = chatId,
                    Status = ChatStatus.RemovingMessages
                });

                previousChatStatus = chatStatus;
                await Task.Delay(1000);
                var newEvent = await _removalService.CreateEvent(chatId, null, RemovalEventType.OnGroupChatMessagesDeleted);
                if (!newEvent.Success) { throw new InvalidOperationException("Group chat messages removal event creation failed"); }
                var resp = await _multiServiceSend.SendRequestMulty<RemovalEvent, RemovalEvent>(newEvent.Data, "DeleteGroupChatMessages", "/Removal/DeleteGroupChatMessages");

                // A refused request only goes to the validation service, and the code then runs
                // the same notifications and status restore as on success.
                if (!resp.Success) { await _validationService.ProcessResult(resp); }
                else 
                { 
                    await _groupChatManager.DeleteGroupChatMessages(chatId);
                }
                NotifySubscribers("groupChats", "Success");

                // Restores the status from before RemovingMessages on both outcomes, because the
                // chat remains.
                await _groupChatManager.ChangeChatStatusAsync(chatId, previousChatStatus);

                NotifySubscribers("groupChat_status", new ChatStatusUpdate
                {
                    ChatId = chatId,
                    Status = previousChatStatus
                });
            }
            catch (Exception ex)
            {
                await _groupChatManager.ChangeChatStatusAsync(chatId, previousChatStatus);

                NotifySubscribers("groupChat_status", new ChatStatusUpdate
                {
                    ChatId = chatId,
                    Status = previousChatStatus
                });
                await _slackLogger.LogAsync($"Removing group chat messages" + ex.Message);
            }
            return new TeldevikResult();
        }

        /// <summary>
        /// Fetches the last known RemovalEvent, collects chat IDs, calls the server sync endpoint,
        /// and applies any new RemovalEvents locally.
        /// </summary>
        public async Task<TeldevikResult> SyncRemovalEvents()
        {
            try
            {
                // Get last known removal event
                var lastEvent = await _removalService.GetLastEvent();

                // Private and group chat ids come from the two separate managers and travel in
                // separate DTO fields, next to the last known event.
                var privateChatsIds = await _chatManager.GetChatsIdsAsync();
                var groupChatsIds = await _groupChatManager.GetChatsIdsAsync();

                // Construct DTO
                var dto = new RemovalEventDTO
                {
                    LastRemovalEvent = lastEvent.Data,
                    PrivateChatsIds = privateChatsIds,
                    GroupChatsIds = groupChatsIds
                };

                // Call server sync endpoint
                var response = await _multiServiceSend.SendRequest<RemovalEventDTO, List<RemovalEvent>>(dto, "/Removal/Sync");
                // A failed sync returns Success = false without calling the validation service;
                // nothing is saved or applied.
                if (!response.Success)
                {
                    return new TeldevikResult { Success = false };
                }

                // Order by Version then OccurredAt (null-safe)
                var remoteEvents = (response.Data ?? new List<RemovalEvent>())
                    .OrderBy(e => e.Version)
                    .ThenBy(e => e.OccurredAt)
                    .ToList();

                // Save and filter new events
                var savedResult = await _removalService.SaveEventsIfNewAsync(remoteEvents);

                // If saving fails, the validation service handles the result and no event is
                // applied.
                if (!savedResult.Success)
                {
                    await _validationService.ProcessResult(savedResult);
                    return new TeldevikResult { Success = false };
                }

                // newEvents is used in whatever order the save step returns. The sorting above
                // orders remote events by Version first and OccurredAt second: for example,
                // Version 2 at 10:05, Version 1 at 10:07 and Version 2 at 10:01 become Version 1,
                // Version 2 at 10:01, Version 2 at 10:05.
                var newEvents = savedResult.Data;

                // Apply new events locally
                foreach (var ev in newEvents)
                {
                    // Each event is applied in its own try, so a failure is logged with that
                    // event's Id and the loop goes on to the next. The failed event stays saved
                    // even though it was not applied.
                    try
                    {
                        await ApplyRemovalEvent(ev);
                    }
                    catch (Exception exEvent)
                    {
                        await _slackLogger.LogAsync($"Failed to apply RemovalEvent {ev.Id}: {exEvent.Message}");
                    }
                }

                return new TeldevikResult();
            }
            catch (Exception ex)
            {
                // Exceptions from reading the last event, collecting the chat ids, sending or
                // saving land here and are returned wrapped in the result.
                await _slackLogger.LogAsync($"SyncRemovalEvents: {ex.Message}");
                return new TeldevikResult(ex);
            }
        }

        /// <summary>
        /// Replays one stored event against local data with the same manager calls and notification
        /// keys the On* handlers use, but it creates no new event, because the event came from the
        /// sync.
        /// </summary>
        private async Task ApplyRemovalEvent(RemovalEvent e)
        {
            switch (e.EventType)
            {
                case RemovalEventType.OnPrivateMessageDeleted:
                    // A message event without a MessageId skips the local delete but still
                    // notifies privateMessages_remove with the event.
                    if (e.MessageId.HasValue)
                    {
                        await _chatManager.DeletePrivateChatMessage(e.ChatId, e.MessageId.Value);
                    }
                    NotifySubscribers("privateMessages_remove", e);
                    break;

                case RemovalEventType.OnPrivateChatMessagesDeleted:
                    await _chatManager.DeletePrivateChatMessages(e.ChatId);
                    NotifySubscribers("chats", "Success");
                    break;

                case RemovalEventType.OnPrivateChatDeleted:
                    await _chatManager.DeletePrivateChat(e.ChatId);
                    NotifySubscribers("chats", "Success");
                    break;

                case RemovalEventType.OnGroupChatMessageDeleted:
                    // Same rule for group messages: without a MessageId only the
                    // groupMessages_remove notification runs.
                    if (e.MessageId.HasValue)
                    {
                        await _groupChatManager.DeleteGroupChatMessage(e.ChatId, e.MessageId.Value);
                    }
                    NotifySubscribers("groupMessages_remove", e);
                    break;

                case RemovalEventType.OnGroupChatMessagesDeleted:
                    await _groupChatManager.DeleteGroupChatMessages(e.ChatId);
                    NotifySubscribers("groupChats", "Success");
                    break;

                case RemovalEventType.OnGroupChatDeleted:
                    await _groupChatManager.DeleteGroupChat(e.ChatId);
                    NotifySubscribers("groupChats", "Success");
                    break;

                // An unrecognised event type is logged and skipped, not thrown, so the sync loop
                // carries on without logging a failure for that event.
                default:
                    await _slackLogger.LogAsync($"Unknown RemovalEventType: {e.EventType}");
                    break;
            }
        }
        /// <summary>
        /// Registers callback for key only if the key is free; a second Subscribe with the same key
        /// keeps the first callback, so a caller must Unsubscribe before replacing one. Because the
        /// method is async void, the caller cannot await it or see the error, which is only logged;
        /// a null key makes ContainsKey throw and ends up in that log.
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
            catch (Exception ex)
            {
                await _slackLogger.LogAsync($"Error on subscribe async: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes the callback for key; a key that is not registered is ignored.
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
            catch (Exception ex)
            {
                await _slackLogger.LogAsync($"Error on unsubscribe async: " + ex.Message);
            }
        }
        /// <summary>
        /// Invokes the single callback for key synchronously, before any await, passing data as
        /// object, so each callback must cast to the payload type of its key. A key with no
        /// callback is ignored, and an exception thrown by the callback is logged here instead of
        /// reaching the Delete* or On* method that called this one.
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
            catch (Exception ex)
            {
                await _slackLogger.LogAsync($"Error on notify subscribers async for key '{key}': " + ex.Message);
            }
        }
    }
}
