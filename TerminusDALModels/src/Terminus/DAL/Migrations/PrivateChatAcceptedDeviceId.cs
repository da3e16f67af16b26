/*
 * Adds two nullable device id columns to PrivateChats, RecipientAcceptedDeviceId and
 * InitiatorInteractionDeviceId, and Down removes them again. The two attributes bind the migration
 * to AppDbContext and give it the id by which EF Core orders it among that context's migrations
 * and records it once applied. BuildTargetModel describes in code the entity model this migration
 * targets. It first declares each entity's properties, column types, key, indexes and table, then
 * the relationships between entities, then the inverse navigations on the principal side. EF Core
 * reads that model as data; it issues no SQL from it.
 */
using Microsoft.EntityFrameworkCore;

namespace Terminus.DAL.Migrations {
    /// <summary>
    /// DbContextAttribute makes EF Core's migration discovery list this class only for
    /// AppDbContext. MigrationAttribute supplies the id string, and migrations are applied in id
    /// order. The id is written to the migrations history table once Up succeeds, and a listed id
    /// is not run again.
    /// </summary>
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20260429120138_PrivateChatAcceptedDeviceId")]
    public class PrivateChatAcceptedDeviceId : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>
        /// Both columns are nullable TEXT with no default. Rows already in PrivateChats gain them
        /// as NULL, and none of their existing data changes.
        /// </summary>
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder) {
            migrationBuilder.AddColumn<string>(
                name: "RecipientAcceptedDeviceId",
                table: "PrivateChats",
                type: "TEXT",
                nullable: true);
            // The second column is added the same way, so Up leaves every existing private chat
            // with NULL in both new columns.
            migrationBuilder.AddColumn<string>(
                name: "InitiatorInteractionDeviceId",
                table: "PrivateChats",
                type: "TEXT",
                nullable: true);
        }
        /// <summary>
        /// Down reverses Up by dropping the same two columns; any device ids stored in them are
        /// lost. EF Core's SQLite provider carries out a column drop by rebuilding the table with
        /// the remaining columns and copying the rows across.
        /// </summary>
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder) {
            migrationBuilder.DropColumn(
                name: "RecipientAcceptedDeviceId",
                table: "PrivateChats");
            migrationBuilder.DropColumn(
                name: "InitiatorInteractionDeviceId",
                table: "PrivateChats");
        }
        /// <summary>
        /// EF Core builds the migration's TargetModel from this method on demand. Entity types are
        /// named by their full type-name strings and properties by name, so the method references
        /// no model class. Each property's CLR type and column type follow the tables Init created:
        /// Guid and DateTime map to TEXT, while int, long and bool map to INTEGER. The nullable CLR
        /// types, such as Guid?, int?, DateTime? and long?, stand for nullable columns.
        /// </summary>
        protected override void BuildTargetModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder) {
            // Stamps the model with the EF Core product version it was built under; this
            // annotation does not change the schema.
            modelBuilder.HasAnnotation("ProductVersion", "9.0.4");

            // The GroupChat entity maps to the GroupChats table. Its ChatStatus is a required int,
            // while StateStatus is int?, so a chat may carry no state status.
            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.Chats.GroupChats.GroupChat", b => {
                // ValueGeneratedOnAdd on the Guid key lets EF Core supply the key when a new
                // entity is added without one. Every entity's Id below is configured the same way.
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("ChatOwnerId")
                    .HasColumnType("TEXT");

                b.Property<int>("ChatStatus")
                    .HasColumnType("INTEGER");

                b.Property<System.DateTime>("CreatedAt")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("CreatorId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeletedAt")
                    .HasColumnType("TEXT");

                b.Property<string>("Name")
                    .HasColumnType("TEXT");

                b.Property<string>("ParticipantPublicKey")
                    .HasColumnType("TEXT");

                b.Property<int?>("StateStatus")
                    .HasColumnType("INTEGER");

                b.Property<System.DateTime?>("UpdatedAt")
                    .HasColumnType("TEXT");

                b.Property<bool>("UpdatedChat")
                    .HasColumnType("INTEGER");

                // Id is the single-column primary key, matching PK_GroupChats.
                b.HasKey("Id");

                // The table name must match the one Init created; another name would point EF Core
                // at a table that does not exist.
                b.ToTable("GroupChats");
            });

            // The GroupChatInvite entity keeps both ChatId and GroupChatId. Only GroupChatId is
            // indexed and later wired to GroupChat; ChatId stays a plain property.
            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.Chats.GroupChats.GroupChatInvite", b => {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("ChatId")
                    .HasColumnType("TEXT");

                b.Property<string>("ChatName")
                    .HasColumnType("TEXT");

                b.Property<string>("EncryptedAesKey")
                    .HasColumnType("TEXT");

                b.Property<string>("EncryptedPrivateKey")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("GroupChatId")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("RealInviterId")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("RealRecipientId")
                    .HasColumnType("TEXT");

                b.Property<int?>("StateStatus")
                    .HasColumnType("INTEGER");

                b.Property<int>("Status")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                // These are the three indexes on the columns that the relationship block further
                // down uses as foreign keys.
                b.HasIndex("GroupChatId");

                b.HasIndex("RealInviterId");

                b.HasIndex("RealRecipientId");

                b.ToTable("GroupChatInvites");
            });

            // The GroupChatMessage entity maps to the GroupChatMessages table.
            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.Chats.GroupChats.GroupChatMessage", b => {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("ChatId")
                    .HasColumnType("TEXT");

                // IsRequired matches the NOT NULL column, so saving a group message with a null
                // EncryptedMessage fails in the database; Message below is required the same way.
                b.Property<string>("EncryptedMessage")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Message")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("RealSenderId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("SentAt")
                    .HasColumnType("TEXT");

                b.Property<int?>("StateStatus")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.HasIndex("ChatId");

                b.HasIndex("RealSenderId");

                b.ToTable("GroupChatMessages");
            });

            // The GroupChatParticipantUser entity maps to the GroupChatParticipants table. Role is
            // a required int, and both the chat and the user links are nullable and indexed.
            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.Chats.GroupChats.GroupChatParticipantUser", b => {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("ChatId")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("RealUserId")
                    .HasColumnType("TEXT");

                b.Property<int>("Role")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.HasIndex("ChatId");

                b.HasIndex("RealUserId");

                b.ToTable("GroupChatParticipants");
            });

            // The GroupMessageAttachment entity stores the file metadata, key, IV and URL as
            // nullable strings, and FileSize as long?.
            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.Chats.GroupChats.GroupMessageAttachment", b => {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<string>("EncryptedFileIV")
                    .HasColumnType("TEXT");

                b.Property<string>("EncryptedFileKey")
                    .HasColumnType("TEXT");

                b.Property<string>("EncryptedFileUrl")
                    .HasColumnType("TEXT");

                b.Property<string>("FileHash")
                    .HasColumnType("TEXT");

                b.Property<string>("FileName")
                    .HasColumnType("TEXT");

                b.Property<long?>("FileSize")
                    .HasColumnType("INTEGER");

                b.Property<string>("FileType")
                    .HasColumnType("TEXT");

                b.Property<string>("LocalFilePath")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("MessageId")
                    .HasColumnType("TEXT");

                b.Property<string>("ThumbnailBase64")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                // The unique index on MessageId matches the one-to-one Message-to-Attachment
                // relationship declared further down.
                b.HasIndex("MessageId")
                    .IsUnique();

                b.ToTable("GroupMessageAttachments");
            });

            // The PrivateChat entity maps to the PrivateChats table. InitiatorId and RecipientId
            // are the indexed columns that the relationships use; RealInitiatorId and
            // RealRecipientId are plain Guid? properties.
            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat.PrivateChat", b => {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("ChatOwnerId")
                    .HasColumnType("TEXT");

                b.Property<int>("ChatStatus")
                    .HasColumnType("INTEGER");

                b.Property<System.DateTime>("CreatedAt")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeletedAt")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("InitiatorId")
                    .HasColumnType("TEXT");

                b.Property<string>("InitiatorPublicKey")
                    .HasColumnType("TEXT");

                b.Property<string>("ParticipantPublicKey")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("RealInitiatorId")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("RealRecipientId")
                    .HasColumnType("TEXT");

                // RecipientAcceptedDeviceId appears here as a nullable string property on a TEXT
                // column, matching the column Up adds.
                b.Property<string>("RecipientAcceptedDeviceId")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("RecipientId")
                    .HasColumnType("TEXT");

                b.Property<string>("RecipientPublicKey")
                    .HasColumnType("TEXT");

                b.Property<int?>("StateStatus")
                    .HasColumnType("INTEGER");

                b.Property<System.DateTime?>("UpdatedAt")
                    .HasColumnType("TEXT");

                b.Property<bool>("UpdatedChat")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.HasIndex("InitiatorId");

                b.HasIndex("RecipientId");

                b.ToTable("PrivateChats");
            });

            // The PrivateMessage entity has two required text properties, the indexed ChatId and
            // SenderId used by relationships, and a plain RealSenderId.
            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat.PrivateMessage", b => {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("ChatId")
                    .HasColumnType("TEXT");

                b.Property<string>("EncryptedMessage")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Message")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("RealSenderId")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("SenderId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("SentAt")
                    .HasColumnType("TEXT");

                b.Property<int?>("StateStatus")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.HasIndex("ChatId");

                b.HasIndex("SenderId");

                b.ToTable("PrivateMessages");
            });

            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat.PrivateMessageAttachment", b => {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<string>("EncryptedFileIV")
                    .HasColumnType("TEXT");

                b.Property<string>("EncryptedFileKey")
                    .HasColumnType("TEXT");

                b.Property<string>("EncryptedFileUrl")
                    .HasColumnType("TEXT");

                b.Property<string>("FileHash")
                    .HasColumnType("TEXT");

                b.Property<string>("FileName")
                    .HasColumnType("TEXT");

                b.Property<long?>("FileSize")
                    .HasColumnType("INTEGER");

                b.Property<string>("FileType")
                    .HasColumnType("TEXT");

                b.Property<string>("LocalFilePath")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("MessageId")
                    .HasColumnType("TEXT");

                b.Property<string>("ThumbnailBase64")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("MessageId")
                    .IsUnique();

                b.ToTable("PrivateMessageAttachments");
            });

            // The RemovalEvent entity has no index and no relationship, so ChatId and UserId stay
            // plain required Guids, as in Init. Version is a required long.
            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.RemovalEvent.RemovalEvent", b => {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("ChatId")
                    .HasColumnType("TEXT");

                b.Property<int>("EventType")
                    .HasColumnType("INTEGER");

                b.Property<System.Guid?>("MessageId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("OccurredAt")
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("UserId")
                    .HasColumnType("TEXT");

                b.Property<long>("Version")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.ToTable("RemovalEvents");
            });

            // The Subscription entity has SubStatus as a required int, SubscribedOn and
            // SubscribedUntil as required DateTimes, and the other timestamps as DateTime?.
            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.Subscriptions.Subscription", b => {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("Created")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("Deleted")
                    .HasColumnType("TEXT");

                b.Property<string>("DeviceId")
                    .HasColumnType("TEXT");

                b.Property<int>("SubStatus")
                    .HasColumnType("INTEGER");

                b.Property<System.DateTime>("SubscribedOn")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("SubscribedUntil")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("Updated")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("UserId")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                // This unique index on UserId backs the one-to-one link from the user to the
                // subscription declared below.
                b.HasIndex("UserId")
                    .IsUnique();

                b.ToTable("Subscriptions");
            });

            // The UserAvatar entity has a unique UserId index for the same one-to-one reason.
            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.User.UserAvatar", b => {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<string>("Base64Image")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("UploadedAt")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("UserId")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("UserId")
                    .IsUnique();

                b.ToTable("UserAvatars");
            });

            // The UserModel entity type maps to the Users table, not to a table named after the
            // class. Role is int?, so a user may have no role.
            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.UserModel", b => {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<string>("FullName")
                    .HasColumnType("TEXT");

                b.Property<string>("PrivateKey")
                    .HasColumnType("TEXT");

                b.Property<string>("PublicKey")
                    .HasColumnType("TEXT");

                b.Property<int?>("Role")
                    .HasColumnType("INTEGER");

                b.Property<string>("SelectedCulture")
                    .HasColumnType("TEXT");

                b.Property<string>("UserName")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("Users");
            });

            // The relationships are configured in a second pass, once every entity type is
            // declared. HasOne with a null navigation name means an invite has no property for its
            // chat, while WithMany("Invites") gives GroupChat a collection. The empty WithMany()
            // for Inviter and Recipient leaves UserModel without an inverse.
            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.Chats.GroupChats.GroupChatInvite", b => {
                b.HasOne("Terminus.DAL.Models.DataBaseModels.Chats.GroupChats.GroupChat", null)
                    .WithMany("Invites")
                    .HasForeignKey("GroupChatId");

                b.HasOne("Terminus.DAL.Models.DataBaseModels.UserModel", "Inviter")
                    .WithMany()
                    .HasForeignKey("RealInviterId");

                b.HasOne("Terminus.DAL.Models.DataBaseModels.UserModel", "Recipient")
                    .WithMany()
                    .HasForeignKey("RealRecipientId");

                b.Navigation("Inviter");

                b.Navigation("Recipient");
            });

            // A group message reaches its chat through ChatId and its sender through RealSenderId.
            // GroupChat gets a Messages collection, and UserModel gets no inverse.
            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.Chats.GroupChats.GroupChatMessage", b => {
                b.HasOne("Terminus.DAL.Models.DataBaseModels.Chats.GroupChats.GroupChat", "Chat")
                    .WithMany("Messages")
                    .HasForeignKey("ChatId");

                b.HasOne("Terminus.DAL.Models.DataBaseModels.UserModel", "Sender")
                    .WithMany()
                    .HasForeignKey("RealSenderId");

                b.Navigation("Chat");

                b.Navigation("Sender");
            });

            // A participant row reaches its chat through ChatId and its user through RealUserId.
            // GroupChat gets the Participants collection.
            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.Chats.GroupChats.GroupChatParticipantUser", b => {
                b.HasOne("Terminus.DAL.Models.DataBaseModels.Chats.GroupChats.GroupChat", "Chat")
                    .WithMany("Participants")
                    .HasForeignKey("ChatId");

                b.HasOne("Terminus.DAL.Models.DataBaseModels.UserModel", "User")
                    .WithMany()
                    .HasForeignKey("RealUserId");

                b.Navigation("Chat");

                b.Navigation("User");
            });

            // Naming the dependent type in HasForeignKey makes GroupMessageAttachment the side
            // that holds MessageId. A message's Attachment navigation is therefore a single
            // reference, not a collection.
            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.Chats.GroupChats.GroupMessageAttachment", b => {
                b.HasOne("Terminus.DAL.Models.DataBaseModels.Chats.GroupChats.GroupChatMessage", "Message")
                    .WithOne("Attachment")
                    .HasForeignKey("Terminus.DAL.Models.DataBaseModels.Chats.GroupChats.GroupMessageAttachment", "MessageId");

                b.Navigation("Message");
            });

            // Initiator and Recipient are bound to InitiatorId and RecipientId. The Real-prefixed
            // ids take part in no relationship.
            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat.PrivateChat", b => {
                b.HasOne("Terminus.DAL.Models.DataBaseModels.UserModel", "Initiator")
                    .WithMany()
                    .HasForeignKey("InitiatorId");

                b.HasOne("Terminus.DAL.Models.DataBaseModels.UserModel", "Recipient")
                    .WithMany()
                    .HasForeignKey("RecipientId");

                b.Navigation("Initiator");

                b.Navigation("Recipient");
            });

            // A private message reaches its sender through SenderId, not RealSenderId, and
            // PrivateChat gets the Messages collection.
            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat.PrivateMessage", b => {
                b.HasOne("Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat.PrivateChat", "Chat")
                    .WithMany("Messages")
                    .HasForeignKey("ChatId");

                b.HasOne("Terminus.DAL.Models.DataBaseModels.UserModel", "Sender")
                    .WithMany()
                    .HasForeignKey("SenderId");

                b.Navigation("Chat");

                b.Navigation("Sender");
            });

            // This is the same one-to-one shape as group attachments, with
            // PrivateMessageAttachment holding MessageId.
            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat.PrivateMessageAttachment", b => {
                b.HasOne("Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat.PrivateMessage", "Message")
                    .WithOne("Attachment")
                    .HasForeignKey("Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat.PrivateMessageAttachment", "MessageId");

                b.Navigation("Message");
            });

            // Subscription holds UserId and UserModel.Subscription is a single reference, so each
            // user has at most one subscription, backed by the unique index.
            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.Subscriptions.Subscription", b => {
                b.HasOne("Terminus.DAL.Models.DataBaseModels.UserModel", "User")
                    .WithOne("Subscription")
                    .HasForeignKey("Terminus.DAL.Models.DataBaseModels.Subscriptions.Subscription", "UserId");

                b.Navigation("User");
            });

            // UserAvatar holds UserId and UserModel.Avatar is a single reference, giving one
            // avatar per user.
            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.User.UserAvatar", b => {
                b.HasOne("Terminus.DAL.Models.DataBaseModels.UserModel", "User")
                    .WithOne("Avatar")
                    .HasForeignKey("Terminus.DAL.Models.DataBaseModels.User.UserAvatar", "UserId");

                b.Navigation("User");
            });

            // The third pass declares the inverse navigations on the principal types. These are
            // what EF Core fills when a GroupChat's invites, messages or participants are loaded.
            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.Chats.GroupChats.GroupChat", b => {
                b.Navigation("Invites");

                b.Navigation("Messages");

                b.Navigation("Participants");
            });

            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.Chats.GroupChats.GroupChatMessage", b => {
                b.Navigation("Attachment");
            });

            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat.PrivateChat", b => {
                b.Navigation("Messages");
            });

            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat.PrivateMessage", b => {
                b.Navigation("Attachment");
            });

            // UserModel exposes only Avatar and Subscription as navigations; chats, messages,
            // invites and participants point at users without a collection back.
            modelBuilder.Entity("Terminus.DAL.Models.DataBaseModels.UserModel", b => {
                b.Navigation("Avatar");

                b.Navigation("Subscription");
            });
        }
    }
}
