/*
 * Declares the private-chat contract for creating, accepting and deleting chats, storing and
 * paging messages, and updating file attachments. Operations that can fail return TeldevikResult,
 * and lookups that may find nothing return a nullable PrivateChat or PrivateMessage. Ids are Guid
 * throughout, except in DeleteChatAsync and the add and remove user methods, which take int ids.
 */
using Teldevik.Infrastructure;
using Terminus.DAL.Models.App.Enums;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;

namespace Terminus.BLL.Interfaces;

public interface IChatManager {
    // Create new empty chat
    Task<TeldevikResult<PrivateChat>> CreateChatAsync(string privateKeyA, string publicKeyA, UserModel targetUser);

    Task CreateChatFromInviteAsync(PrivateChat model);

    Task<TeldevikResult> CheckIfExists(string UserName);

    // Accept chat
    Task AcceptChatAsync(PrivateChat model, string privateKeyA);

    // Change status of chat
    Task ChangeChatStatusAsync(PrivateChat model, bool afterSend = false);

    Task<List<PrivateChat>> GetChatsAsync();
    Task<List<PrivateChat>> GetChatBySearch(string SearchQuery);
    Task<PrivateChat?> GetChatAsync(Guid chatId);

    Task CreateMessageAsync(PrivateMessage model);


    Task SyncLocalStateToSyncedAsync(List<PrivateChatDTO> chats);

    Task UpdateChatAsync(PrivateChat model);

    Task UpdateMessagesAsync(List<PrivateMessage> messages);

    /// <summary>
    /// Takes both the plain text and its encrypted form, and wraps the created PrivateMessage in a
    /// TeldevikResult.
    /// </summary>
    Task<TeldevikResult<PrivateMessage>> CreateMessageSenderAsync(string message, Guid chatId, string encryptedMessage);



    /// <summary>
    /// Like CreateMessageSenderAsync, but also takes the path, MIME type, name and thumbnail string
    /// of one attached file.
    /// </summary>
    Task<TeldevikResult<PrivateMessage>> CreateMessageWithFileSenderAsync(
        string message,
        Guid chatId,
        string encryptedMessage,
        string attachedFilePath,
        string attachedFileMime,
        string attachedFileName,
        string attachedThumbnail
    );

    Task ChangeMessageStateStatusAsync(Guid chatMessageId, StateStatus newStatus);
    Task CreateChatOfflineAsync(PrivateChat model);
    Task ChangeUpdatedChat(string chatId, bool UpdatedChat);
    Task<List<PrivateMessage>> GetMessagesAsync(Guid chatId);
    Task<PrivateChat?> GetChatForPageAsync(Guid chatId);
    /// <summary>
    /// Paging overload in which skip and take select a window of the chat's messages. The
    /// one-argument overload above takes no window.
    /// </summary>
    Task<List<PrivateMessage>> GetMessagesAsync(Guid chatId, int skip, int take);
    /// <summary>
    /// lastSentAt together with lastMessageId gives the position to read from, and take defaults to
    /// 100.
    /// </summary>
    Task<List<PrivateMessage>> GetMessagesAfterInclusiveAsync(Guid chatId, DateTime lastSentAt, Guid lastMessageId, int take = 100);

    /// <summary>
    /// This overload updates an attachment by id with its URL, key and IV as strings. The next
    /// overload takes the whole attachment model instead.
    /// </summary>
    Task<TeldevikResult<PrivateMessageAttachment>> UpdateAttachment(
         Guid attachmentId,
         string url,
         string aesKey,
         string iv
     );
    Task<TeldevikResult<PrivateMessageAttachment>> UpdateAttachment(
        PrivateMessageAttachment attachment
    );


    Task DeleteChatAsync(int chatId);
    Task AddUserToChatAsync(int chatId, int userId);

    Task RemoveUserFromChatAsync(int chatId, int userId);


    /// <summary>
    /// Each delete returns the affected chat or message, and the nullable return type allows null.
    /// </summary>
    Task<PrivateChat?> DeletePrivateChat(Guid chatId);

    Task<PrivateChat?> DeletePrivateChatMessages(Guid chatId);

    Task<PrivateMessage?> DeletePrivateChatMessage(Guid chatId, Guid messageId);

    Task<List<Guid>> GetChatsIdsAsync();

    /// <summary>
    /// Overloads the model-based status change above: this one takes a chat id and returns a
    /// ChatStatus.
    /// </summary>
    Task<ChatStatus> ChangeChatStatusAsync(Guid chatId, ChatStatus status);

}
