using System.Threading.Tasks;

namespace Terminus.BLL.Interfaces.Encryption
{
    public interface IRSAHelper
    {
        /// <summary>
        /// Шифрует данные с использованием RSA публичного ключа (PEM, Base64).
        /// </summary>
        /// <param name="publicKey">RSA публичный ключ в Base64 формате PEM.</param>
        /// <param name="data">Данные для шифрования.</param>
        /// <returns>Зашифрованные данные.</returns>
        Task<byte[]> EncryptWithPublicKey(string publicKey, byte[] data);

        /// <summary>
        /// Дешифрует данные с использованием RSA приватного ключа (PEM, Base64).
        /// </summary>
        /// <param name="privateKey">RSA приватный ключ в Base64 формате PEM.</param>
        /// <param name="data">Зашифрованные данные.</param>
        /// <returns>Дешифрованные данные.</returns>
        Task<byte[]> DecryptWithPrivateKey(string privateKey, byte[] data);
    }
}
