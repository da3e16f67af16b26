namespace Terminus.DAL.Models.App.Enums;

/// <summary>
/// The lifecycle of a private or group chat. None is the zero value: PrivateChat and the DTOs
/// read it as "not set yet". Stored as an integer and shared with the server as one.
/// </summary>
public enum ChatStatus
{
    None,
    Pending,
    Accepted,
    Rejected,
    Closed,
    Deleted,
    Cleared,
    Created,
    Approved,
    Updated,
    Empty,
    Removing,
    RemovingMessages
}
