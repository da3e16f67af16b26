/*
 * Holds a group chat with its participants, messages, invites and status. ChatStatus starts as
 * Accepted and raises PropertyChanged only when it changes, after writing the property name to the
 * console. LastMessage and DisplayTimestamp are computed on each read from Messages and the chat's
 * timestamps, so they follow the current list.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Terminus.DAL.Models.App.Enums;
using Terminus.DAL.Models.LocalModels.Chats.PrivateChat;

namespace Terminus.DAL.Models.DataBaseModels.Chats.GroupChats
{
    public class GroupChatDTO: INotifyPropertyChanged
    {
        [Key]
        public Guid Id { get; set; }
        public virtual List<GroupChatParticipantUser> Participants { get; set; }
        public virtual List<GroupChatMessageDTO> Messages { get; set; } = new List<GroupChatMessageDTO>();
        public string? Name { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public DateTime? DeletedAt { get; set; }
        public virtual List<GroupChatInvite> Invites { get; set; } = new List<GroupChatInvite>();
        public bool UpdatedChat { get; set; }

        public Guid? CreatorId { get; set; }

        public Guid? ChatOwnerId { get; set; }

        /// <summary>
        /// Starts as Accepted, so a new group chat shows a timestamp at once without any status
        /// being set.
        /// </summary>
        private ChatStatus _chatStatus = ChatStatus.Accepted;

        public ChatStatus ChatStatus
        {
            get => _chatStatus;
            set
            {
                if (_chatStatus != value)
                {
                    _chatStatus = value;
                    OnPropertyChanged(nameof(ChatStatus));
                }
            }
        }
        public StateStatus? StateStatus { get; set; }
        /// <summary>
        /// Sorts by SentAt, newest first; an empty list gives null.
        /// </summary>
        public GroupChatMessageDTO? LastMessage => Messages
                                                    .OrderByDescending(m => m.SentAt)
                                                    .FirstOrDefault();

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            Console.WriteLine("Property " + propertyName);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string ParticipantPublicKey { get; set; } = string.Empty;

        public DateTime DisplayTimestamp
        {
            get
            {
                // Accepted or None use the newest message's SentAt, else UpdatedAt, else
                // CreatedAt; any other status gives default(DateTime). For example, no messages,
                // UpdatedAt null and CreatedAt 09:00 give 09:00.
                return ChatStatus == ChatStatus.Accepted || ChatStatus == ChatStatus.None ?
                    LastMessage != null ? LastMessage.SentAt :
                    UpdatedAt ?? CreatedAt :
                    default;
            }
        }

    }
}
