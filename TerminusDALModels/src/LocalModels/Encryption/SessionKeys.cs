/*
 * A session key and base nonce as Base64 strings; an encrypted payload travels as one string.
 */
namespace Terminus.DAL.Models.LocalModels.Encryption
{
    public sealed record E2eeSessionKey(string KeyB64, string BaseNonceB64);
    
    public class EncryptedPayload
    {
        public string Payload { get; set; }
    }
}
