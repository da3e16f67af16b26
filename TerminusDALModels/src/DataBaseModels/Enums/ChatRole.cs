namespace Terminus.DAL.Models.DataBaseModels.Enums;

/// <summary>A member's role in a group chat.</summary>
public enum ChatRole
{
    Participant,
    Admin
}
