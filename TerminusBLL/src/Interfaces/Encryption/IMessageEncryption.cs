using System.Threading.Tasks;

namespace Terminus.BLL.Interfaces.Encryption
{
    /// <summary>
    /// Шифрование и расшифровка сообщений с поддержкой RSA и гибридного режима.
    /// </summary>
    public interface IMessageEncryption
    {
        /// <summary>
        /// Шифрует сообщение с использованием RSA публичного ключа.
        /// </summary>
        /// <param name="publicKey">Публичный ключ RSA (Base64 в формате PEM).</param>
        /// <param name="message">Исходное сообщение (обычный текст).</param>
        /// <returns>Зашифрованное сообщение, упакованное в Base64.</returns>
        Task<string> EncryptMessageWithPublicKey(string publicKey, string message);
        Task<string> EncryptBytesWithPublicKey(string publicKey, byte[] message);

        /// <summary>
        /// Расшифровывает сообщение с использованием RSA приватного ключа.
        /// </summary>
        /// <param name="privateKey">Приватный ключ RSA (Base64 в формате PEM).</param>
        /// <param name="encryptedMessage">Зашифрованные данные, Base64.</param>
        /// <returns>Исходное текстовое сообщение.</returns>
        Task<string> DecryptMessageWithPrivateKey(string privateKey, string encryptedMessage);

        Task<byte[]> DecryptBytesWithPrivateKeyAsync(string privateKey, string base64Data);

        /// <summary>
        /// Гибридное шифрование: AES-ключ защищается RSA, само сообщение — AES-CBC.
        /// </summary>
        /// <param name="publicKey">Публичный RSA ключ.</param>
        /// <param name="message">Сообщение для шифрования.</param>
        /// <returns>
        /// Пара строк: первая — Base64 зашифрованного AES-ключа, вторая — Base64 IV+ciphertext.
        /// </returns>
        Task<(string EncryptedAesKey, string EncryptedData)> HybridEncryptMessage(string publicKey, string message);

        /// <summary>
        /// Гибридная расшифровка: сначала расшифровывается AES-ключ через RSA, затем расшифровывается сообщение.
        /// </summary>
        /// <param name="privateKey">Приватный RSA ключ.</param>
        /// <param name="encryptedAesKey">Зашифрованный AES-ключ (Base64).</param>
        /// <param name="encryptedMessage">Зашифрованное сообщение с IV (Base64).</param>
        /// <returns>Исходное сообщение.</returns>
        Task<string> HybridDecryptMessage(string privateKey, string encryptedAesKey, string encryptedMessage);
    }
}
