namespace Terminus.DAL.Models.DataBaseModels.Enums;

/// <summary>A user's role.</summary>
public enum UserRole
{
    User
}
