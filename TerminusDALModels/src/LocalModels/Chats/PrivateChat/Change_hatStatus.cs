/*
 * Status change for a chat and user; the enum is fully qualified because the bare name ChatStatus
 * would resolve to the LocalModels.ChatStatus namespace.
 */
using Terminus.DAL.Models.App.Enums;

namespace Terminus.DAL.Models.LocalModels.Chats.PrivateChat;

public class ChangeСhatStatus
{
    public Guid ChatId { get; set; }
    public Guid UserId { get; set; }
    public Terminus.DAL.Models.App.Enums.ChatStatus? ChatStatus { get; set; }
    public string? InteractionDeviceId { get; set; }
}
