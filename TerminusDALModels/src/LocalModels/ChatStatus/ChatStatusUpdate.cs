/*
 * New status for one chat, addressed by its id.
 */
using Terminus.DAL.Models.App.Enums;

namespace Terminus.DAL.Models.LocalModels.ChatStatus;

public class ChatStatusUpdate
{
    public Guid ChatId { get; set; }
    public Terminus.DAL.Models.App.Enums.ChatStatus Status { get; set; }
}
