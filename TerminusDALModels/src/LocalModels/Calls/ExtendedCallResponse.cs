/*
 * Reply to a call, carrying the user, an extra string, the call id and the session key. Because
 * the only constructor takes every value, System.Text.Json deserializes through it, matching
 * parameters to properties by name.
 */
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.LocalModels.Encryption;

namespace Terminus.DAL.Models.LocalModels.Calls;

public class ExtendedCallResponse
{
    public UserModel User { get; set; }
    public string ExtraParameter { get; set; }
    public Guid CallId { get; set; }
    public E2eeSessionKey SessionKey { get; set; }

    public ExtendedCallResponse(UserModel user, string extraParameter, Guid callId, E2eeSessionKey sessionKey)
    {
        User = user;
        ExtraParameter = extraParameter;
        CallId = callId;
        SessionKey = sessionKey;
    }
}
