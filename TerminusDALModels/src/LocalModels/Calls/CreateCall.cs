/*
 * Starts a call with the caller's call id, the target's username and the shared E2EE session key.
 */
using Terminus.DAL.Models.LocalModels.Encryption;

namespace Terminus.DAL.Models.LocalModels.Calls;

public class CreateCall
{
    public string CallerCallId  { get; set; }
    public string TargetUsername { get; set; }      // кого зовём
    public E2eeSessionKey SessionKey { get; set; }
}
