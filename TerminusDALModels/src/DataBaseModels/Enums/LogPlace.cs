namespace Terminus.DAL.Models.DataBaseModels.Enums;

/// <summary>Where a log was written.</summary>
public enum LogPlace
{
    Client
}
