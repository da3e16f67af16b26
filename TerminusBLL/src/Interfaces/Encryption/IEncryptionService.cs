using System.Threading.Tasks;

namespace Terminus.BLL.Interfaces.Encryption
{
    /// <summary>
    /// Универсальный интерфейс шифрования/расшифровки.
    /// </summary>
    public interface IEncryptionService
    {
        /// <summary>Сериализует объект в JSON, шифрует AES и возвращает Base64(IV:CT).</summary>
        string Encrypt<T>(T data);

        /// <summary>Принимает Base64(IV:CT), дешифрует AES и десериализует JSON в T.</summary>
        T Decrypt<T>(string cipherText);

        /// <summary>Генерирует AES (Aes.Create().Key).</summary>
        string GenerateKey();

        /// <summary>
        /// Генерирует ключ AES указанной длины (128/192/256). По умолчанию 256.
        /// </summary>
        byte[] GenerateAesKey(int bits = 256);

        /// <summary>
        /// Генерирует 16-байтовый IV для AES-CBC PKCS7.
        /// </summary>
        byte[] GenerateIV();

        /// <summary>
        /// Асинхронно шифрует файл в формате AES-CBC PKCS7 и сохраняет в output путь.
        /// </summary>
        Task EncryptFileAsync(
            string inputPath,
            string outputPath,
            byte[] key,
            byte[] iv,
            System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Асинхронно шифрует поток в формате AES-CBC PKCS7 и пишет в выходной поток.
        /// </summary>
        Task EncryptFileAsync(
            Stream input,
            Stream output,
            byte[] key,
            byte[] iv,
            System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Потоково считает SHA-256 файла (возвращает HEX в нижнем регистре).
        /// </summary>
        string ComputeSha256Hex(string filePath);

        /// <summary>
        /// RSA-OAEP SHA-256 шифрование данных публичным ключом (PEM в Base64).
        /// </summary>
        byte[] EncryptRsa(byte[] data, string base64PemPublicKey);

        /// <summary>
        /// Асинхронно дешифрует файл в формате AES-CBC PKCS7 и сохраняет в output путь.
        /// </summary>
        Task DecryptFileAsync(
            string inputPath,
            string outputPath,
            byte[] key,
            byte[] iv,
            System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Асинхронно дешифрует поток в формате AES-CBC PKCS7 и пишет в выходной поток.
        /// </summary>
        Task DecryptFileAsync(
            Stream input,
            Stream output,
            byte[] key,
            byte[] iv,
            System.Threading.CancellationToken ct = default);
    }
}
