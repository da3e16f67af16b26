namespace Terminus.DAL.Models.DataBaseModels.Enums;

/// <summary>The level of a client log sent to the server.</summary>
public enum LogLevel
{
    Error
}
