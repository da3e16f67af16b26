/*
 * Stores one group chat message with its chat, sender, plain and encrypted text, optional
 * attachment and state. Only StateStatus notifies listeners: changing it raises PropertyChanged,
 * while the other properties change silently.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Terminus.DAL.Models.Abstractions;
using Terminus.DAL.Models.App.Enums;

namespace Terminus.DAL.Models.DataBaseModels.Chats.GroupChats
{
    public class GroupChatMessage : IMessage, INotifyPropertyChanged
    {
        [Key]
        public Guid Id { get; set; }      
        public Guid? ChatId { get; set; }
        public virtual GroupChat? Chat { get; set; }
        /// <summary>
        /// Defaults to the current UTC time when the object is created.
        /// </summary>
        public DateTime SentAt { get; set; } = DateTime.UtcNow;
        public Guid? RealSenderId { get; set; }
        /// <summary>
        /// Points EF Core at RealSenderId, since convention would expect SenderId.
        /// </summary>
        [ForeignKey("RealSenderId")]
        public UserModel? Sender { get; set; }
        public string Message { get; set; } = string.Empty;
        public string EncryptedMessage { get; set; } = string.Empty;
        public virtual GroupMessageAttachment? Attachment { get; set; }

        private StateStatus? _stateStatus;
        public StateStatus? StateStatus
        {
            get => _stateStatus;
            set
            {
                // A null-to-null or same-value assignment raises nothing, so bindings refresh only
                // on a real change.
                if (_stateStatus != value)
                {
                    _stateStatus = value;
                    OnPropertyChanged(nameof(StateStatus));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
