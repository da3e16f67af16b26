/*
 * Declares generating a public/private key pair, and saving and retrieving a private key for an
 * int chat id.
 */
using Terminus.BLL.Interfaces.Encryption;
using System.Threading.Tasks;

namespace Terminus.BLL.Interfaces
{
    public interface IKeysManager
    {
        Task<(string PublicKey, string PrivateKey)> GenerateKeysAsync();
        Task SaveKeysAsync(int chatId, string privateKey);
        Task<string> RetrievePrivateKeyAsync(int chatId);
    }
}
