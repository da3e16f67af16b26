/*
 * Stored private message with its text and encrypted text, send time, chat and sender links, and
 * an optional attachment. Only StateStatus raises PropertyChanged, and only when its value
 * actually changes.
 */
using System.ComponentModel.DataAnnotations;
using Terminus.DAL.Models.DataBaseModels.Enums;
using Terminus.DAL.Models.Abstractions;
using System.Text.Json.Serialization;
using Terminus.DAL.Models.App.Enums;
using System.ComponentModel;
namespace Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;

public class PrivateMessage: IMessage, INotifyPropertyChanged
{

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    [Key]
    public Guid Id { get; set; }
    /// <summary>
    /// Defaults to the UTC time at which the object is created; a loaded row overwrites it.
    /// </summary>
    public DateTime SentAt { get; set; } = DateTime.UtcNow;
    public string Message { get; set; } = string.Empty;
    public string EncryptedMessage { get; set; } = string.Empty;


    public Guid? ChatId { get; set; }
    /// <summary>
    /// Excluded from JSON, so serializing a message does not walk back into its chat and that
    /// chat's Messages.
    /// </summary>
    [JsonIgnore]
    public virtual PrivateChat? Chat { get; set; }
    public Guid? RealSenderId { get; set; }
    public UserModel? Sender { get; set; }

    public virtual PrivateMessageAttachment? Attachment { get; set; }

    private StateStatus? _stateStatus;
    public StateStatus? StateStatus
    {
        get { return _stateStatus; }
        set
        {
            if (_stateStatus != value)
            {
                _stateStatus = value;
                OnPropertyChanged(nameof(StateStatus));
            }
        }
    }
}
