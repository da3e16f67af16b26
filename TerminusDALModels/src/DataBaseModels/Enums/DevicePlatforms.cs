namespace Terminus.DAL.Models.DataBaseModels.Enums;

/// <summary>The platform a device runs.</summary>
public enum DevicePlatforms
{
    Windows,
    Android,
    iOS,
    MacCatalyst,
    Universal
}
