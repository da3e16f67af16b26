/*
 * Creates the whole local schema from nothing: twelve tables for users, private and group chats,
 * their messages, attachments, participants and invites, plus subscriptions, avatars and removal
 * events, with their foreign keys and indexes. Up creates each referenced table before any table
 * that points at it, and adds indexes only after every table exists. Down drops the tables in the
 * reverse dependency order, so no remaining table still points at one that is gone. Guids and
 * DateTimes are kept in TEXT columns, while bools, longs and the integer status, role and type
 * values are kept in INTEGER columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Terminus.DAL.Migrations
{
    /// <inheritdoc />
    public partial class Init : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // GroupChats has no foreign keys of its own, so it can come first; invites, messages
            // and participants all point at its Id. ChatStatus is a required integer and
            // StateStatus a nullable one, so every row carries a chat status but may have no state
            // status. CreatorId and ChatOwnerId are plain Guid columns with no constraint to
            // Users.
            migrationBuilder.CreateTable(
                name: "GroupChats",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    ParticipantPublicKey = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UpdatedChat = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatorId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ChatOwnerId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ChatStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    StateStatus = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // Id is the only key, and the column has no database default, so every insert
                    // must supply the Guid itself.
                    table.PrimaryKey("PK_GroupChats", x => x.Id);
                });

            // RemovalEvents stands alone with no foreign keys. ChatId and UserId are required but
            // unconstrained, so ChatId can hold either a private or a group chat id, and rows
            // remain after the chat or user they name is deleted. MessageId is nullable, so an
            // event need not name a single message. Version is a 64-bit integer column.
            migrationBuilder.CreateTable(
                name: "RemovalEvents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ChatId = table.Column<Guid>(type: "TEXT", nullable: false),
                    MessageId = table.Column<Guid>(type: "TEXT", nullable: true),
                    EventType = table.Column<int>(type: "INTEGER", nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OccurredAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RemovalEvents", x => x.Id);
                });

            // Users is created before every table that references it. Role is a nullable integer,
            // so a user row may have no role, and both key columns are nullable TEXT.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    UserName = table.Column<string>(type: "TEXT", nullable: true),
                    FullName = table.Column<string>(type: "TEXT", nullable: true),
                    SelectedCulture = table.Column<string>(type: "TEXT", nullable: true),
                    Role = table.Column<int>(type: "INTEGER", nullable: true),
                    PublicKey = table.Column<string>(type: "TEXT", nullable: true),
                    PrivateKey = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // GroupChatInvites needs GroupChats and Users to exist first. The invite has two chat
            // id columns: only GroupChatId is constrained to GroupChats, while ChatId is a plain
            // Guid column. Status is a required integer and StateStatus a nullable one.
            migrationBuilder.CreateTable(
                name: "GroupChatInvites",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ChatId = table.Column<Guid>(type: "TEXT", nullable: true),
                    RealInviterId = table.Column<Guid>(type: "TEXT", nullable: true),
                    RealRecipientId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ChatName = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    StateStatus = table.Column<int>(type: "INTEGER", nullable: true),
                    EncryptedAesKey = table.Column<string>(type: "TEXT", nullable: true),
                    EncryptedPrivateKey = table.Column<string>(type: "TEXT", nullable: true),
                    GroupChatId = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GroupChatInvites", x => x.Id);
                    // This ties GroupChatId to GroupChats.Id. No onDelete is given, so the
                    // builder's default of no action applies: while SQLite enforces foreign keys,
                    // deleting a chat that invites still reference fails instead of cascading.
                    table.ForeignKey(
                        name: "FK_GroupChatInvites_GroupChats_GroupChatId",
                        column: x => x.GroupChatId,
                        principalTable: "GroupChats",
                        principalColumn: "Id");
                    // Inviter and recipient each have their own constraint to Users, so each must
                    // name an existing user or be NULL.
                    table.ForeignKey(
                        name: "FK_GroupChatInvites_Users_RealInviterId",
                        column: x => x.RealInviterId,
                        principalTable: "Users",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_GroupChatInvites_Users_RealRecipientId",
                        column: x => x.RealRecipientId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            // Message and EncryptedMessage are NOT NULL, so inserting a group message without both
            // texts fails. ChatId and RealSenderId are nullable, and both are constrained below.
            migrationBuilder.CreateTable(
                name: "GroupChatMessages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ChatId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SentAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    RealSenderId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Message = table.Column<string>(type: "TEXT", nullable: false),
                    EncryptedMessage = table.Column<string>(type: "TEXT", nullable: false),
                    StateStatus = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GroupChatMessages", x => x.Id);
                    // A message may have a NULL ChatId; a non-null value must match an existing
                    // group chat.
                    table.ForeignKey(
                        name: "FK_GroupChatMessages_GroupChats_ChatId",
                        column: x => x.ChatId,
                        principalTable: "GroupChats",
                        principalColumn: "Id");
                    // In this table the sender constraint is on RealSenderId, because it is the
                    // table's only sender column.
                    table.ForeignKey(
                        name: "FK_GroupChatMessages_Users_RealSenderId",
                        column: x => x.RealSenderId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            // Each row links one user to one group chat under its own Guid key. Role is a required
            // integer, and both links are nullable foreign keys.
            migrationBuilder.CreateTable(
                name: "GroupChatParticipants",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    RealUserId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ChatId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Role = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GroupChatParticipants", x => x.Id);
                    table.ForeignKey(
                        name: "FK_GroupChatParticipants_GroupChats_ChatId",
                        column: x => x.ChatId,
                        principalTable: "GroupChats",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_GroupChatParticipants_Users_RealUserId",
                        column: x => x.RealUserId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            // PrivateChats keeps two id columns for each side. InitiatorId and RecipientId are
            // constrained to Users, while RealInitiatorId and RealRecipientId are plain Guid
            // columns. Three public-key columns, the CreatedAt, UpdatedAt and DeletedAt
            // timestamps, and the UpdatedChat flag sit beside the required ChatStatus integer and
            // the nullable StateStatus.
            migrationBuilder.CreateTable(
                name: "PrivateChats",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    InitiatorPublicKey = table.Column<string>(type: "TEXT", nullable: true),
                    RecipientPublicKey = table.Column<string>(type: "TEXT", nullable: true),
                    ParticipantPublicKey = table.Column<string>(type: "TEXT", nullable: true),
                    RealInitiatorId = table.Column<Guid>(type: "TEXT", nullable: true),
                    InitiatorId = table.Column<Guid>(type: "TEXT", nullable: true),
                    RealRecipientId = table.Column<Guid>(type: "TEXT", nullable: true),
                    RecipientId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    StateStatus = table.Column<int>(type: "INTEGER", nullable: true),
                    UpdatedChat = table.Column<bool>(type: "INTEGER", nullable: false),
                    ChatOwnerId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ChatStatus = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PrivateChats", x => x.Id);
                    // Both user constraints sit on InitiatorId and RecipientId, and each of these
                    // columns gets its own index further down.
                    table.ForeignKey(
                        name: "FK_PrivateChats_Users_InitiatorId",
                        column: x => x.InitiatorId,
                        principalTable: "Users",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_PrivateChats_Users_RecipientId",
                        column: x => x.RecipientId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            // SubscribedOn and SubscribedUntil are required, while Created, Updated and Deleted
            // are nullable timestamps. UserId is nullable here, but the unique index added later
            // allows at most one subscription row per user.
            migrationBuilder.CreateTable(
                name: "Subscriptions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SubStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    DeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    SubscribedOn = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SubscribedUntil = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Created = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Updated = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Deleted = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Subscriptions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Subscriptions_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            // The image is held inline as Base64 text with a nullable upload time. The unique
            // index on UserId, added below, limits each user to one avatar row.
            migrationBuilder.CreateTable(
                name: "UserAvatars",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Base64Image = table.Column<string>(type: "TEXT", nullable: true),
                    UploadedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserAvatars", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UserAvatars_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            // GroupMessageAttachments is created after GroupChatMessages, which it references. The
            // file URL, key and IV are separate nullable TEXT columns, and FileSize is a nullable
            // 64-bit integer.
            migrationBuilder.CreateTable(
                name: "GroupMessageAttachments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    MessageId = table.Column<Guid>(type: "TEXT", nullable: true),
                    EncryptedFileUrl = table.Column<string>(type: "TEXT", nullable: true),
                    EncryptedFileKey = table.Column<string>(type: "TEXT", nullable: true),
                    EncryptedFileIV = table.Column<string>(type: "TEXT", nullable: true),
                    FileName = table.Column<string>(type: "TEXT", nullable: true),
                    FileType = table.Column<string>(type: "TEXT", nullable: true),
                    FileHash = table.Column<string>(type: "TEXT", nullable: true),
                    ThumbnailBase64 = table.Column<string>(type: "TEXT", nullable: true),
                    FileSize = table.Column<long>(type: "INTEGER", nullable: true),
                    LocalFilePath = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GroupMessageAttachments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_GroupMessageAttachments_GroupChatMessages_MessageId",
                        column: x => x.MessageId,
                        principalTable: "GroupChatMessages",
                        principalColumn: "Id");
                });

            // PrivateMessages needs PrivateChats and Users first. As with group messages, both
            // text columns are NOT NULL. Of the two sender columns only SenderId is constrained;
            // RealSenderId is plain.
            migrationBuilder.CreateTable(
                name: "PrivateMessages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SentAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Message = table.Column<string>(type: "TEXT", nullable: false),
                    EncryptedMessage = table.Column<string>(type: "TEXT", nullable: false),
                    ChatId = table.Column<Guid>(type: "TEXT", nullable: true),
                    RealSenderId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SenderId = table.Column<Guid>(type: "TEXT", nullable: true),
                    StateStatus = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PrivateMessages", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PrivateMessages_PrivateChats_ChatId",
                        column: x => x.ChatId,
                        principalTable: "PrivateChats",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_PrivateMessages_Users_SenderId",
                        column: x => x.SenderId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            // PrivateMessageAttachments comes last because it references PrivateMessages. Its
            // columns match GroupMessageAttachments.
            migrationBuilder.CreateTable(
                name: "PrivateMessageAttachments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    EncryptedFileUrl = table.Column<string>(type: "TEXT", nullable: true),
                    EncryptedFileKey = table.Column<string>(type: "TEXT", nullable: true),
                    EncryptedFileIV = table.Column<string>(type: "TEXT", nullable: true),
                    MessageId = table.Column<Guid>(type: "TEXT", nullable: true),
                    FileName = table.Column<string>(type: "TEXT", nullable: true),
                    FileType = table.Column<string>(type: "TEXT", nullable: true),
                    FileSize = table.Column<long>(type: "INTEGER", nullable: true),
                    FileHash = table.Column<string>(type: "TEXT", nullable: true),
                    ThumbnailBase64 = table.Column<string>(type: "TEXT", nullable: true),
                    LocalFilePath = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PrivateMessageAttachments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PrivateMessageAttachments_PrivateMessages_MessageId",
                        column: x => x.MessageId,
                        principalTable: "PrivateMessages",
                        principalColumn: "Id");
                });

            // Indexes start only once every table exists. Each constrained column gets an index,
            // so joins and constraint checks on it need not scan the table. GroupChatInvites gets
            // three indexes, one per constrained column; ChatId gets none.
            migrationBuilder.CreateIndex(
                name: "IX_GroupChatInvites_GroupChatId",
                table: "GroupChatInvites",
                column: "GroupChatId");

            migrationBuilder.CreateIndex(
                name: "IX_GroupChatInvites_RealInviterId",
                table: "GroupChatInvites",
                column: "RealInviterId");

            migrationBuilder.CreateIndex(
                name: "IX_GroupChatInvites_RealRecipientId",
                table: "GroupChatInvites",
                column: "RealRecipientId");

            // These index the chat and sender links of group messages.
            migrationBuilder.CreateIndex(
                name: "IX_GroupChatMessages_ChatId",
                table: "GroupChatMessages",
                column: "ChatId");

            migrationBuilder.CreateIndex(
                name: "IX_GroupChatMessages_RealSenderId",
                table: "GroupChatMessages",
                column: "RealSenderId");

            // These index both sides of the participant link, the chat and the user.
            migrationBuilder.CreateIndex(
                name: "IX_GroupChatParticipants_ChatId",
                table: "GroupChatParticipants",
                column: "ChatId");

            migrationBuilder.CreateIndex(
                name: "IX_GroupChatParticipants_RealUserId",
                table: "GroupChatParticipants",
                column: "RealUserId");

            // Unique on MessageId, so a group message has at most one attachment row. SQLite
            // treats NULLs as distinct, so several attachments with a NULL MessageId can still
            // coexist.
            migrationBuilder.CreateIndex(
                name: "IX_GroupMessageAttachments_MessageId",
                table: "GroupMessageAttachments",
                column: "MessageId",
                unique: true);

            // These index the constrained InitiatorId and RecipientId; RealInitiatorId and
            // RealRecipientId get no index.
            migrationBuilder.CreateIndex(
                name: "IX_PrivateChats_InitiatorId",
                table: "PrivateChats",
                column: "InitiatorId");

            migrationBuilder.CreateIndex(
                name: "IX_PrivateChats_RecipientId",
                table: "PrivateChats",
                column: "RecipientId");

            // Unique for the same reason as group attachments: a private message has at most one
            // attachment row.
            migrationBuilder.CreateIndex(
                name: "IX_PrivateMessageAttachments_MessageId",
                table: "PrivateMessageAttachments",
                column: "MessageId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_PrivateMessages_ChatId",
                table: "PrivateMessages",
                column: "ChatId");

            // This indexes SenderId, the constrained sender column.
            migrationBuilder.CreateIndex(
                name: "IX_PrivateMessages_SenderId",
                table: "PrivateMessages",
                column: "SenderId");

            // Unique on UserId, which makes the user-to-subscription link one-to-one: a second
            // subscription for the same user fails on insert.
            migrationBuilder.CreateIndex(
                name: "IX_Subscriptions_UserId",
                table: "Subscriptions",
                column: "UserId",
                unique: true);

            // Unique on UserId, so each user has at most one avatar row.
            migrationBuilder.CreateIndex(
                name: "IX_UserAvatars_UserId",
                table: "UserAvatars",
                column: "UserId",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping runs in reverse dependency order. First go the seven tables that nothing
            // references, then the two message tables once their attachments are gone, then the
            // two chat tables, and Users last. Dropping a referenced table first could fail under
            // SQLite's foreign key checks, which treat a dropped table's rows as deleted.
            migrationBuilder.DropTable(
                name: "GroupChatInvites");

            migrationBuilder.DropTable(
                name: "GroupChatParticipants");

            migrationBuilder.DropTable(
                name: "GroupMessageAttachments");

            migrationBuilder.DropTable(
                name: "PrivateMessageAttachments");

            migrationBuilder.DropTable(
                name: "RemovalEvents");

            migrationBuilder.DropTable(
                name: "Subscriptions");

            migrationBuilder.DropTable(
                name: "UserAvatars");

            // Messages can go now, because the attachments, invites and participants that pointed
            // at them or at their chats are gone.
            migrationBuilder.DropTable(
                name: "GroupChatMessages");

            migrationBuilder.DropTable(
                name: "PrivateMessages");

            migrationBuilder.DropTable(
                name: "GroupChats");

            migrationBuilder.DropTable(
                name: "PrivateChats");

            // Users goes last, because every constrained user column elsewhere has already been
            // removed with its table.
            migrationBuilder.DropTable(
                name: "Users");
        }
    }
}
