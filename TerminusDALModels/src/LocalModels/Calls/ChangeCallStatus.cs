/*
 * Updates a call's invite status and whether it has been visited.
 */
using Terminus.DAL.Models.DataBaseModels.Enums;

namespace Terminus.DAL.Models.LocalModels.Calls;

public class ChangeCallStatus
{
    public Guid CallId { get; set; }
    public bool IsVisited { get; set; }
    public InviteStatus Status { get; set; }
}
