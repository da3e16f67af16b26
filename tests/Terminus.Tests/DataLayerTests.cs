/*
 * Checks that the migrated SQLite schema stores and returns private and group chats with their
 * related rows. Each test writes a whole graph through one context and reads it back through a
 * fresh one. The values therefore come from the database, not from entities already tracked in
 * memory. Both tests share the in-memory connection opened in the constructor, which holds the
 * database until Dispose closes it.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Terminus.DAL;
using Terminus.DAL.Models.App.Enums;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;
using Terminus.DAL.Models.DataBaseModels.Enums;

namespace Terminus.Tests;

public class DataLayerTests : IDisposable
{
    /// <summary>
    /// The schema lives only as long as this open connection; every context a test creates reuses
    /// it.
    /// </summary>
    private readonly SqliteConnection _connection = new("Data Source=:memory:");
    private readonly DbContextOptions<AppDbContext> _options;

    public DataLayerTests()
    {
        _connection.Open();
        _options = new DbContextOptionsBuilder<AppDbContext>().UseSqlite(_connection).Options;
        using var db = new AppDbContext(_options);
        // Migrating once per test instance gives each test an empty database with the full schema.
        db.Database.Migrate();
    }

    public void Dispose() => _connection.Dispose();

    [Fact]
    public void MigratedDatabaseStoresAPrivateChatWithAMessageAndAnAttachment()
    {
        var alice = new UserModel { Id = Guid.NewGuid(), UserName = "alice" };
        var bob = new UserModel { Id = Guid.NewGuid(), UserName = "bob" };
        var chatId = Guid.NewGuid();
        using (var db = new AppDbContext(_options))
        {
            // Both users are added with the chat so the initiator, recipient and sender ids point
            // at stored rows.
            db.Users.AddRange(alice, bob);
            db.PrivateChats.Add(new PrivateChat
            {
                Id = chatId, RealInitiatorId = alice.Id, Initiator = alice, RealRecipientId = bob.Id, Recipient = bob,
                ChatStatus = ChatStatus.Accepted, InitiatorInteractionDeviceId = "a-device", RecipientInteractionDeviceId = "b-device",
                Messages = [new PrivateMessage { Id = Guid.NewGuid(), ChatId = chatId, RealSenderId = alice.Id, Message = "hi", EncryptedMessage = "x",
                    Attachment = new PrivateMessageAttachment { Id = Guid.NewGuid(), FileName = "a.png", EncryptedFileIV = "iv", FileSize = 3 } }]
            });
            db.SaveChanges();
        }
        // A new context has no tracked entities, so everything asserted below was read from the
        // database.
        using (var db = new AppDbContext(_options))
        {
            // The Include calls load the recipient, the messages and each message's attachment
            // that the assertions read.
            var chat = db.PrivateChats.Include(c => c.Recipient).Include(c => c.Messages).ThenInclude(m => m.Attachment).Single(c => c.Id == chatId);
            Assert.Equal(ChatStatus.Accepted, chat.ChatStatus);
            Assert.Equal("b-device", chat.RecipientInteractionDeviceId);
            Assert.Equal("a-device", chat.InitiatorInteractionDeviceId);
            // With one message stored, LastMessage is that message.
            Assert.Equal("hi", chat.LastMessage!.Message);
            Assert.Equal("a.png", chat.Messages!.Single().Attachment!.FileName);
            // From Alice's side the other participant is Bob, found through the loaded Recipient.
            Assert.Equal(bob.Id, chat.GetOtherParticipant(alice.Id)!.Id);
        }
    }

    [Fact]
    public void MigratedDatabaseStoresAGroupChatWithParticipantsMessagesAndAnInvite()
    {
        var owner = new UserModel { Id = Guid.NewGuid(), UserName = "owner" };
        var guest = new UserModel { Id = Guid.NewGuid(), UserName = "guest" };
        var chatId = Guid.NewGuid();
        using (var db = new AppDbContext(_options))
        {
            db.Users.AddRange(owner, guest);
            // The invite carries its own ChatId and chat name besides sitting in the group's
            // Invites list.
            db.GroupChats.Add(new GroupChat
            {
                Id = chatId, Name = "team", CreatedAt = DateTime.UtcNow,
                Participants = [new GroupChatParticipantUser { Id = Guid.NewGuid(), RealUserId = owner.Id, Role = ChatRole.Admin }],
                Messages = [new GroupChatMessage { Id = Guid.NewGuid(), RealSenderId = owner.Id, Message = "first", SentAt = DateTime.UtcNow.AddMinutes(-1) },
                            new GroupChatMessage { Id = Guid.NewGuid(), RealSenderId = owner.Id, Message = "second", SentAt = DateTime.UtcNow }],
                Invites = [new GroupChatInvite { Id = Guid.NewGuid(), ChatId = chatId, ChatName = "team", RealInviterId = owner.Id, RealRecipientId = guest.Id, Status = InviteStatus.Pending }]
            });
            db.SaveChanges();
        }
        using (var db = new AppDbContext(_options))
        {
            // Participants, messages and invites are each loaded explicitly because every one of
            // them is asserted on.
            var chat = db.GroupChats.Include(c => c.Participants).Include(c => c.Messages).Include(c => c.Invites).Single(c => c.Id == chatId);
            Assert.Equal(ChatRole.Admin, chat.Participants!.Single().Role);
            // LastMessage picks the later of the two messages, second, sent one minute after
            // first.
            Assert.Equal("second", chat.LastMessage!.Message);
            Assert.Equal(guest.Id, chat.Invites!.Single().RealRecipientId);
            Assert.Equal(InviteStatus.Pending, chat.Invites!.Single().Status);
        }
    }
}
