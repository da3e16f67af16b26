/*
 * Maps the chat app's local tables (users, private and group chats and their messages,
 * participants, invitations, subscriptions, avatars, attachments and removal events) to EF Core
 * sets that callers query and save through. The aliases pick one model type per name from several
 * model namespaces. Only the two group chat relationships are set explicitly; every other key and
 * relationship follows EF Core conventions.
 */
using Microsoft.EntityFrameworkCore;
using Terminus.DAL.Models.DataBaseModels;
using GroupChatParticipantUser = Terminus.DAL.Models.DataBaseModels.Chats.GroupChats.GroupChatParticipantUser;
using PrivateChat = Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat.PrivateChat;
using GroupChat = Terminus.DAL.Models.DataBaseModels.Chats.GroupChats.GroupChat;
using PrivateMessage = Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat.PrivateMessage;
using GroupChatMessage = Terminus.DAL.Models.DataBaseModels.Chats.GroupChats.GroupChatMessage;
using Terminus.DAL.Models.DataBaseModels.Subscriptions;
using Terminus.DAL.Models.DataBaseModels.User;
using PrivateMessageAttachment = Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat.PrivateMessageAttachment;
using GroupMessageAttachment = Terminus.DAL.Models.DataBaseModels.Chats.GroupChats.GroupMessageAttachment;
using RemovalEvent = Terminus.DAL.Models.DataBaseModels.RemovalEvent.RemovalEvent;

namespace Terminus.DAL
{
    public class AppDbContext : DbContext
    {

        public DbSet<UserModel> Users { get; set; }
        public DbSet<PrivateChat> PrivateChats { get; set; }
        public DbSet<PrivateMessage> PrivateMessages { get; set; }

        public DbSet<GroupChat> GroupChats { get; set; }
        public DbSet<GroupChatMessage> GroupChatMessages { get; set; }
        public DbSet<GroupChatParticipantUser> GroupChatParticipants { get; set; }

        public DbSet<Terminus.DAL.Models.DataBaseModels.Chats.GroupChats.GroupChatInvite> GroupChatInvites { get; set; }

        public DbSet<Subscription> Subscriptions { get; set; }

        public DbSet<UserAvatar> UserAvatars { get; set; }

        public DbSet<PrivateMessageAttachment> PrivateMessageAttachments { get; set; }
        public DbSet<GroupMessageAttachment> GroupMessageAttachments { get; set; }

        public DbSet<RemovalEvent> RemovalEvents { get; set; }


        /// <summary>
        /// The provider and connection come entirely from the options passed in, for example the
        /// SQLite options built by AppDbContextFactory.
        /// </summary>
        public AppDbContext(DbContextOptions<AppDbContext> options)
            : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Each participant row points to its group chat through ChatId, and Participants and
            // Chat are the two ends of that single relationship.
            modelBuilder.Entity<GroupChat>().HasMany(a => a.Participants)
                                            .WithOne(b => b.Chat)
                                            .HasForeignKey(a => a.ChatId);

            // The same pattern applies to messages: ChatId on a message is the foreign key to its
            // GroupChat, so the collection and the back reference stay one relationship.
            modelBuilder.Entity<GroupChat>()
                        .HasMany(a => a.Messages)
                        .WithOne(b => b.Chat)
                        .HasForeignKey(a => a.ChatId);
        }
    }
}
