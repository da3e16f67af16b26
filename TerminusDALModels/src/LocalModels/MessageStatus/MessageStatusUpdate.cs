/*
 * Reports a new state status for one message, identified by its id.
 */
using Terminus.DAL.Models.App.Enums;

namespace Terminus.DAL.Models.LocalModels.MessageStatus;

public class MessageStatusUpdate
{
    public Guid MessageId { get; set; }
    public StateStatus Status { get; set; }
}
