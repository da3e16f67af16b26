namespace Terminus.DAL.Models.DataBaseModels.Enums;

/// <summary>The push service a device is registered with.</summary>
public enum NotificationPlatform
{
}
