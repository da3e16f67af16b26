/*
 * Declares a factory whose single Create call takes no input and returns an E2eeSessionKey.
 */
using System.Security.Cryptography;
using Terminus.DAL.Models.LocalModels.Encryption;

namespace Terminus.BLL.Interfaces {
    public interface IE2eeSessionKeyFactory {
        E2eeSessionKey Create();
    }
}
