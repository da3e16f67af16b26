/*
 * Declares the group-chat operations of the business layer over the data-layer models GroupChat,
 * GroupChatMessage and GroupMessageAttachment. These cover creating, accepting, updating and
 * deleting chats, and creating, paging, updating and deleting their messages and attachments. Some
 * members return a TeldevikResult wrapper and others return the model or nothing, so callers
 * handle the two result styles differently.
 */
using Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Terminus.DAL.Models.App.Enums;
using Teldevik.Infrastructure;

namespace Terminus.BLL.Interfaces
{
    public interface IGroupChatManager
    {
        Task CreateChatAsync(GroupChat model, string privateKeyA);
        Task<TeldevikResult<GroupChatMessage>> CreateMessageSenderAsync(string message, Guid chatId, string encryptedMessage);
        /// <summary>
        /// Like the message sender above, but it also carries the attached file's path, MIME type,
        /// name and thumbnail as strings.
        /// </summary>
        Task<TeldevikResult<GroupChatMessage>> CreateMessageWithFileSenderAsync(string message, Guid chatId, string encryptedMessage, string attachedFilePath, string attachedFileMime, string attachedFileName, string attachedThumbnail);
        /// <summary>
        /// Two overloads update an attachment: one by id with a URL, an AES key and an IV as
        /// strings, the other with a whole attachment model.
        /// </summary>
        Task<TeldevikResult<GroupMessageAttachment>> UpdateAttachment(Guid attachmentId, string url, string aesKey, string iv);
        Task<TeldevikResult<GroupMessageAttachment>> UpdateAttachment(GroupMessageAttachment attachment);
        /// <summary>
        /// This overload builds the chat from a name and a key pair and returns it in a
        /// TeldevikResult, while the model overload returns nothing.
        /// </summary>
        Task<TeldevikResult<GroupChat>> CreateChatAsync(string name, string publicKeyA, string privateKeyA);
        Task CreateChatFromInviteAsync(GroupChat model);
        Task AcceptChatAsync(GroupChat model, string privateKeyA);
        Task ChangeChatStatusAsync(GroupChat model);
        Task<List<GroupChat>> GetChatsAsync();
        Task<List<GroupChat>> GetChatBySearch(string SearchQuery);
        Task<GroupChat> GetChatAsync(Guid chatId);
        Task CreateMessageAsync(GroupChatMessage model);
        Task<GroupChat> DeleteGroupChat(Guid chatId);
        Task<GroupChat> DeleteGroupChatMessages(Guid chatId);
        Task<List<Guid>> GetChatsIdsAsync();
        Task<GroupChatMessage> DeleteGroupChatMessage(Guid chatId, Guid messageId);
        Task UpdateChatAsync(GroupChat model);
        Task UpdateMessagesAsync(List<GroupChatMessage> messages);
        Task CreateChatOfflineAsync(GroupChat model);
        Task ChangeUpdatedChat(string chatId, bool UpdatedChat);
        Task<List<GroupChatMessage>> GetMessagesAsync(Guid chatId);
        Task ChangeMessageStateStatusAsync(Guid chatMessageId, StateStatus newStatus);

        Task SyncLocalStateToSyncedAsync(List<GroupChatDTO> chats);
        Task<List<GroupChatMessage>> GetMessagesAsync(Guid chatId, int skip, int take);

        public Task<List<GroupChatMessage>> GetMessagesForChatAsync(Guid chatId, int skip, int take);
        /// <summary>
        /// The position is given by a send time plus a message id, and take defaults to 100.
        /// </summary>
        public Task<List<GroupChatMessage>> GetMessagesAfterInclusiveAsync(Guid chatId, DateTime lastSentAt, Guid lastMessageId, int take = 100);

        /// <summary>
        /// These members identify chats and users by int, unlike the Guid ids used above.
        /// </summary>
        Task DeleteChatAsync(int chatId);
        Task AddUserToChatAsync(int chatId, int userId);
        Task RemoveUserFromChatAsync(int chatId, int userId);
        Task<ChatStatus> ChangeChatStatusAsync(Guid chatId, ChatStatus status);
    }
}
