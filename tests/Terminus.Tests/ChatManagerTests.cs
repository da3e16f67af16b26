/*
 * Runs ChatManager against a private SQLite database held in memory. The constructor opens one
 * connection and migrates the schema. It then stores the current user, points the shared settings
 * at that user and builds the manager over a pooled context factory on that same connection. Each
 * test first receives an invite through ReceiveInviteAsync, so the chat exists with the friend as
 * initiator, then drives messages, attachments or removal through the manager and reads the
 * results back through it. The registry field is kept so a test can see which messages the manager
 * marks as in flight.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Terminus.BLL.Managers;
using Terminus.BLL.Services.Api;
using Terminus.BLL.Services.ConnectionServices.Support.Chat;
using Terminus.BLL.Services.Encryption;
using Terminus.BLL.Services.KeysManagerService;
using Terminus.BLL.Services.SupportServices;
using Terminus.DAL;
using Terminus.DAL.Models.App.Enums;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;
using Terminus.Settings.Settings;

namespace Terminus.Tests;

// ChatManager reads UserSettings.CURRENT_USER_ID, so this class shares the settings collection.
[Collection("Settings")]
public class ChatManagerTests : IDisposable
{
    /// <summary>
    /// An in-memory SQLite database lives only while its connection stays open, so this one
    /// connection is opened once and shared by every context; Dispose closes it and the data is
    /// gone.
    /// </summary>
    private readonly SqliteConnection _connection = new("Data Source=:memory:");
    private readonly SyncPrivateMessageRegistry _registry = new();
    private readonly ChatManager _chats;
    private readonly UserModel _me = new() { Id = Guid.NewGuid(), UserName = "alice" };
    private readonly UserModel _friend = new() { Id = Guid.NewGuid(), UserName = "bob", FullName = "Bob B" };

    public ChatManagerTests()
    {
        _connection.Open();
        var options = new DbContextOptionsBuilder<AppDbContext>().UseSqlite(_connection).Options;
        using (var db = new AppDbContext(options))
        {
            db.Database.Migrate();
            // Only the current user is stored up front; the friend arrives inside the invite in
            // ReceiveInviteAsync.
            db.Users.Add(new UserModel { Id = _me.Id, UserName = _me.UserName });
            db.SaveChanges();
        }
        UserSettings.Instance.CURRENT_USER_ID = _me.Id;

        var logger = new SlackLogger(new ApiService(null!, new EncryptionService()));
        _chats = new ChatManager(new PooledDbContextFactory<AppDbContext>(options), new KeysManager(), logger,
            new MessageEncryption(new RSAHelper()), _registry);
    }

    public void Dispose() => _connection.Dispose();

    /// <summary>
    /// Builds a chat as an incoming invite carries it: the friend initiated it, this user is the
    /// recipient, and its Created status and the friend's public key are what later assertions read
    /// back.
    /// </summary>
    private async Task<Guid> ReceiveInviteAsync()
    {
        var chatId = Guid.NewGuid();
        await _chats.CreateChatFromInviteAsync(new PrivateChat
        {
            Id = chatId, RealInitiatorId = _friend.Id, Initiator = _friend, RealRecipientId = _me.Id, Recipient = _me,
            InitiatorPublicKey = "friend-key", ChatStatus = ChatStatus.Created, CreatedAt = DateTime.UtcNow
        });
        return chatId;
    }

    [Fact]
    public async Task StoresAnInvitedChatAndItsOutgoingMessagesInOrder()
    {
        var chatId = await ReceiveInviteAsync();

        var chat = await _chats.GetChatForPageAsync(chatId);
        Assert.Equal("Bob B", chat!.GetOtherParticipant(_me.Id)!.FullName);
        // Asked from this user's side, the participant key is the friend's, since the friend is
        // the initiator.
        Assert.Equal("friend-key", chat.GetParticipantPublicKey(_me.Id));
        Assert.Equal(chatId, Assert.Single(await _chats.GetChatsAsync()).Id);

        var sent = new List<PrivateMessage>();
        foreach (var text in new[] { "one", "two", "three" })
            sent.Add((await _chats.CreateMessageSenderAsync(text, chatId, "cipher-" + text)).Data!);

        // Paging counts from the newest: offset 0, count 2 over one, two, three yields two and
        // three in sending order, and offset 2 leaves only one.
        Assert.Equal(["two", "three"], (await _chats.GetMessagesAsync(chatId, 0, 2)).Select(m => m.Message));
        Assert.Equal(["one"], (await _chats.GetMessagesAsync(chatId, 2, 2)).Select(m => m.Message));
        // Anchored on the second message's time and id, the expected result holds only the third
        // message.
        Assert.Equal(["three"], (await _chats.GetMessagesAfterInclusiveAsync(chatId, sent[1].SentAt, sent[1].Id)).Select(m => m.Message));

        // New messages wait as Created, marked as in flight, until the sync reports them.
        Assert.All(await _chats.GetMessagesAsync(chatId), m => Assert.Equal(StateStatus.Created, m.StateStatus));
        Assert.True(_registry.IsProcessing(sent[0].Id));
        // Only the first message is listed in the synced DTO, so only it turns Synced and the
        // other two stay Created.
        await _chats.SyncLocalStateToSyncedAsync([new PrivateChatDTO { Id = chatId, Messages = [new PrivateMessageDTO(sent[0])] }]);
        Assert.Equal([StateStatus.Synced, StateStatus.Created, StateStatus.Created],
            (await _chats.GetMessagesAsync(chatId)).Select(m => m.StateStatus));
    }

    [Fact]
    public async Task UpdatesTheAttachmentOfAMessageWithAFile()
    {
        var chatId = await ReceiveInviteAsync();
        var message = (await _chats.CreateMessageWithFileSenderAsync("", chatId, "cipher", "/tmp/a.png", "image/png", "a.png", "thumb")).Data!;

        // This overload returns a result with Success and Errors; the errors are joined into the
        // failure text so a failed update shows why.
        var uploaded = await _chats.UpdateAttachment(message.Attachment!.Id, "/files/abc", "wrapped-key", "wrapped-iv");
        Assert.True(uploaded.Success, string.Join(";", uploaded.Errors));
        // The second overload takes an attachment object carrying only the id and a local path;
        // the stored record below keeps the uploaded fields and this path, plus the name and type
        // given at creation.
        await _chats.UpdateAttachment(new PrivateMessageAttachment { Id = message.Attachment.Id, LocalFilePath = "/cache/a.png" });

        var stored = Assert.Single(await _chats.GetMessagesAsync(chatId)).Attachment!;
        Assert.Equal(("/files/abc", "wrapped-key", "wrapped-iv", "/cache/a.png", "a.png", "image/png"),
            (stored.EncryptedFileUrl, stored.EncryptedFileKey, stored.EncryptedFileIV, stored.LocalFilePath, stored.FileName, stored.FileType));

        // An attachment id that does not exist makes the update report failure rather than throw.
        Assert.False((await _chats.UpdateAttachment(Guid.NewGuid(), "/files/x", "k", "iv")).Success);
    }

    [Fact]
    public async Task RemovalKeepsThePreviousStatusAndIgnoresUnknownChats()
    {
        var chatId = await ReceiveInviteAsync();
        await _chats.CreateMessageSenderAsync("bye", chatId, "cipher");

        // The call returns the status the chat had before the change, here Created from the
        // invite.
        Assert.Equal(ChatStatus.Created, await _chats.ChangeChatStatusAsync(chatId, ChatStatus.Removing));
        // Deleting an unknown chat id yields null; deleting the real one yields a value, and its
        // messages go with it.
        Assert.Null(await _chats.DeletePrivateChat(Guid.NewGuid()));
        Assert.NotNull(await _chats.DeletePrivateChat(chatId));
        Assert.Empty(await _chats.GetChatsAsync());
        Assert.Empty(await _chats.GetMessagesAsync(chatId));
    }
}
