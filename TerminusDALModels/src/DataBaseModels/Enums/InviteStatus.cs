namespace Terminus.DAL.Models.DataBaseModels.Enums;

/// <summary>The state of a group chat invite or a call.</summary>
public enum InviteStatus
{
    Pending,
    Accepted,
    Rejected,
    Canceled,
    Ended
}
