/*
 * Creates the end-to-end key of a call: a random 256-bit key and a random 96-bit base nonce, both
 * Base64, which the call page hands to its script (window.E2EE.setKey).
 */
using System.Security.Cryptography;
using Terminus.BLL.Interfaces;
using Terminus.DAL.Models.LocalModels.Encryption;

namespace Terminus.BLL.Services.Encryption
{
    public class E2eeSessionKeyFactory : IE2eeSessionKeyFactory
    {
        public E2eeSessionKey Create()
        {
            return new E2eeSessionKey(
                Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                Convert.ToBase64String(RandomNumberGenerator.GetBytes(12)));
        }
    }
}
