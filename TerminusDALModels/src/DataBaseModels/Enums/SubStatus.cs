namespace Terminus.DAL.Models.DataBaseModels.Enums;

/// <summary>The state of a user's subscription.</summary>
public enum SubStatus
{
    Active,
    Unconfirmed,
    Inactive
}
