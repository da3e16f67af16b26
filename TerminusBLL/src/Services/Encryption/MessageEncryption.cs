/*
 * Message encryption: text and small byte arrays (AES keys and IVs of attachments) go through RSA
 * as Base64; the hybrid mode wraps a random AES-256 key with RSA and encrypts the text with
 * AES-CBC, giving Base64(RSA(key)) and Base64(IV + ciphertext). Used for chat messages and for the
 * group private key carried by an invite.
 */
using System.Security.Cryptography;
using System.Text;
using Terminus.BLL.Interfaces.Encryption;

namespace Terminus.BLL.Services.Encryption
{
    public class MessageEncryption : IMessageEncryption
    {
        private readonly IRSAHelper _rsaHelper;

        public MessageEncryption(IRSAHelper rsaHelper)
        {
            _rsaHelper = rsaHelper;
        }

        public async Task<string> EncryptMessageWithPublicKey(string publicKey, string message)
        {
            return await EncryptBytesWithPublicKey(publicKey, Encoding.UTF8.GetBytes(message));
        }

        public async Task<string> EncryptBytesWithPublicKey(string publicKey, byte[] message)
        {
            return Convert.ToBase64String(await _rsaHelper.EncryptWithPublicKey(publicKey, message));
        }

        public async Task<string> DecryptMessageWithPrivateKey(string privateKey, string encryptedMessage)
        {
            return Encoding.UTF8.GetString(await DecryptBytesWithPrivateKeyAsync(privateKey, encryptedMessage));
        }

        public async Task<byte[]> DecryptBytesWithPrivateKeyAsync(string privateKey, string base64Data)
        {
            return await _rsaHelper.DecryptWithPrivateKey(privateKey, Convert.FromBase64String(base64Data));
        }

        public async Task<(string EncryptedAesKey, string EncryptedData)> HybridEncryptMessage(string publicKey, string message)
        {
            using var aes = Aes.Create();
            aes.KeySize = 256;
            var cipherText = aes.EncryptCbc(Encoding.UTF8.GetBytes(message), aes.IV);

            var encryptedKey = await EncryptBytesWithPublicKey(publicKey, aes.Key);
            return (encryptedKey, Convert.ToBase64String([.. aes.IV, .. cipherText]));
        }

        public async Task<string> HybridDecryptMessage(string privateKey, string encryptedAesKey, string encryptedMessage)
        {
            using var aes = Aes.Create();
            aes.Key = await DecryptBytesWithPrivateKeyAsync(privateKey, encryptedAesKey);

            var data = Convert.FromBase64String(encryptedMessage);
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }
    }
}
