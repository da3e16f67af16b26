/*
 * Generates an RSA key pair as Base64 text and keeps a private key in the device's SecureStorage,
 * using the chat id as the storage key.
 */
using System.Security.Cryptography;
using Terminus.BLL.Interfaces;
using Microsoft.Maui.Storage;

namespace Terminus.BLL.Services.KeysManagerService
{
    /// <summary>
    /// Manages RSA keys, including generation, saving, and retrieval.
    /// </summary>
    public class KeysManager : IKeysManager
    {
        public async Task<(string PublicKey, string PrivateKey)> GenerateKeysAsync()
        {
            using (var rsa = RSA.Create())
            {
                // Export public and private keys in DER format (binary)
                string publicKey = Convert.ToBase64String(rsa.ExportRSAPublicKey());
                // Both exports are PKCS#1 DER bytes; this class returns the public key but does
                // not store it.
                string privateKey = Convert.ToBase64String(rsa.ExportRSAPrivateKey());

                return (publicKey, privateKey);
            }
        }
        public async Task SaveKeysAsync(int chatId, string privateKey)
        {
            // A second save for the same chatId replaces the earlier key, because the id string is
            // the storage key.
            await SecureStorage.SetAsync(chatId.ToString(), privateKey);
        }

        public async Task<string> RetrievePrivateKeyAsync(int chatId)
        {
            return await SecureStorage.GetAsync(chatId.ToString());
        }
    }
}
