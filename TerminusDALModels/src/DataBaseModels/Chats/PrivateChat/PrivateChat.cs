/*
 * Stored private chat between an initiator and a recipient, holding both public keys, the
 * messages, device ids, status and timestamps. Of its properties, only ChatStatus raises
 * PropertyChanged. The helper methods pick the other side for a given user id. LastMessage and
 * DisplayTimestamp re-sort Messages on every read.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;
using Terminus.DAL.Models.DataBaseModels.Enums;
using Terminus.DAL.Models.App.Enums;
using System.ComponentModel;


namespace Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;


public class PrivateChat : INotifyPropertyChanged
{

    public event PropertyChangedEventHandler? PropertyChanged;
    protected virtual void OnPropertyChanged(string propertyName)
    {
        Console.WriteLine($"Property {propertyName}");
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    [Key]
    public Guid Id { get; set; }

    public string InitiatorPublicKey { get; set; } = string.Empty;
    public string RecipientPublicKey { get; set; } = string.Empty;
    public virtual List<PrivateMessage>? Messages { get; set; } = new List<PrivateMessage>();


    public string? ParticipantPublicKey { get; set; } = string.Empty;


    public Guid? RealInitiatorId { get; set; }
    public virtual UserModel? Initiator { get; set; }

    public Guid? RealRecipientId { get; set; }
    public virtual UserModel? Recipient { get; set; }


    /// <summary>
    /// Writes its result into ParticipantPublicKey as a side effect. Any id other than
    /// RealInitiatorId gets InitiatorPublicKey; for example, with initiator A, passing A returns
    /// RecipientPublicKey, while passing B or C returns InitiatorPublicKey.
    /// </summary>
    public string GetParticipantPublicKey( Guid userId)
    {

        ParticipantPublicKey = RealInitiatorId == userId ? RecipientPublicKey : InitiatorPublicKey;

        return ParticipantPublicKey;
    }

    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }

    public StateStatus? StateStatus { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("RecipientAcceptedDeviceId")]
    public string? RecipientInteractionDeviceId { get; set; }
    public string? InitiatorInteractionDeviceId { get; set; }

    public bool UpdatedChat { get; set; }
    public Guid? ChatOwnerId { get; set; }

    private ChatStatus _chatStatus;
    public ChatStatus ChatStatus
    {
        get { return _chatStatus; }
        set
        {
            if (_chatStatus != value)
            {
                _chatStatus = value;
                OnPropertyChanged(nameof(ChatStatus));
            }
        }
    }

    /// <summary>
    /// The initiator is checked first, so when both ids equal userId it returns Recipient. A null
    /// userId also matches a null RealInitiatorId.
    /// </summary>
    public UserModel? GetOtherParticipant(Guid? userId)
    {
        if (RealInitiatorId == userId)
        {
            return Recipient;
        }
        else if (RealRecipientId == userId)
        {
            return Initiator;
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Sorts on every read and returns null for an empty list. Messages must be non-null here, and
    /// equal SentAt values keep their list order.
    /// </summary>
    public PrivateMessage? LastMessage => Messages.OrderByDescending(m => m.SentAt).FirstOrDefault();

    /// <summary>
    /// For Accepted or the enum's zero value, it falls back from the last SentAt to UpdatedAt and
    /// then to CreatedAt; any other status gives default(DateTime). For example, a chat with no
    /// messages and a null UpdatedAt yields CreatedAt.
    /// </summary>
    public DateTime DisplayTimestamp =>
    ChatStatus == ChatStatus.Accepted || ChatStatus == 0
        ? (LastMessage?.SentAt ?? UpdatedAt ?? CreatedAt)
        : default;
}
