/*
 * Holds one private chat between an initiator and a recipient, with both public keys, its messages
 * and its status. Code that knows the current user's id calls GetOtherParticipant and
 * GetParticipantPublicKey to find the other side. GetParticipantPublicKey also stores its result
 * in ParticipantPublicKey. Setting ChatStatus to a new value raises PropertyChanged, and
 * DisplayTimestamp reads ChatStatus and LastMessage to give the time shown for the chat.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Terminus.DAL.Models.App.Enums;

namespace Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat
{
    public class PrivateChatDTO: INotifyPropertyChanged
    {
        [Key]
        public Guid Id { get; set; }   

        public Guid? RealInitiatorId { get; set; }
        public virtual UserModel? Initiator { get; set; }

        public Guid? RealRecipientId { get; set; }
        public virtual UserModel? Recipient { get; set; }

        public string InitiatorPublicKey { get; set; } = string.Empty;
        public string RecipientPublicKey { get; set; } = string.Empty;
        /// <summary>
        /// Only RealInitiatorId is compared: the initiator gets RecipientPublicKey, and any other
        /// id, whether the recipient's or not, gets InitiatorPublicKey; the chosen key is also
        /// written to ParticipantPublicKey.
        /// </summary>
        public string GetParticipantPublicKey(Guid userId) => ParticipantPublicKey = RealInitiatorId == userId ? RecipientPublicKey : InitiatorPublicKey;

        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public DateTime? DeletedAt { get; set; }
        public virtual List<PrivateMessageDTO> Messages { get; set; } = new();

        public StateStatus? StateStatus { get; set; }
        public bool UpdatedChat { get; set; }
        public Guid? ChatOwnerId { get; set; }

        private ChatStatus _chatStatus;

        public ChatStatus ChatStatus
        {
            get => _chatStatus;
            set
            {
                // Assigning the current value again raises no event.
                if (_chatStatus != value)
                {
                    _chatStatus = value;
                    OnPropertyChanged(nameof(ChatStatus));
                }
            }
        }

        public UserModel? GetOtherParticipant(Guid? userId)
        {
            // A null userId matches a null RealInitiatorId and returns Recipient; an id matching
            // neither side returns null.
            if (RealInitiatorId == userId) return Recipient;
            return RealRecipientId == userId ? Initiator : null;
        }

        /// <summary>
        /// Each read re-sorts Messages by SentAt, newest first; an empty list gives null.
        /// </summary>
        public PrivateMessageDTO? LastMessage => Messages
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
                // CreatedAt; any other status gives default(DateTime). For example, messages at
                // 10:00 and 12:00 give 12:00.
                return ChatStatus == ChatStatus.Accepted || ChatStatus == ChatStatus.None ?
                    LastMessage != null ? LastMessage.SentAt :
                    UpdatedAt ?? CreatedAt :
                    default;
            }
        }
        
    }
}
