namespace Terminus.DAL.Models.Abstractions;

/// <summary>
/// A private or group chat message, as the message template selector reads it.
/// </summary>
public interface IMessage
{
    Guid? RealSenderId { get; }
}
