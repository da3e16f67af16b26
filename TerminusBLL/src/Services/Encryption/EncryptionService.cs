/*
 * Symmetric encryption: Encrypt<T>/Decrypt<T> seal JSON with AES-256-CBC under a key derived
 * (SHA-256) from GlobalSettings.ENCRYPTION_KEY as Base64(IV + ciphertext), as the user's private
 * key travels to and from the server; files are AES-256-CBC/PKCS7 with a given key and IV, the
 * output being the raw ciphertext (the IV travels apart).
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Terminus.BLL.Interfaces.Encryption;
using Terminus.Settings.Settings;

namespace Terminus.BLL.Services.Encryption
{
    public class EncryptionService : IEncryptionService
    {
        public string Encrypt<T>(T data)
        {
            using var aes = Aes.Create();
            aes.Key = AppKey();
            // Aes.Create makes a fresh random IV for each instance, so the same data encrypted
            // twice gives different output. EncryptCbc pads with PKCS7 by default.
            var cipherText = aes.EncryptCbc(JsonSerializer.SerializeToUtf8Bytes(data), aes.IV);
            // The layout is the 16-byte IV followed by the ciphertext; Decrypt relies on exactly
            // this split.
            return Convert.ToBase64String([.. aes.IV, .. cipherText]);
        }

        public T Decrypt<T>(string cipherText)
        {
            var data = Convert.FromBase64String(cipherText);
            using var aes = Aes.Create();
            aes.Key = AppKey();
            // Bytes 0–15 are taken as the IV and the rest as the ciphertext. Input shorter than 16
            // bytes throws, and a wrong key usually fails on the padding check.
            return JsonSerializer.Deserialize<T>(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)))!;
        }

        /// <summary>
        /// SHA-256 always gives 32 bytes, so a setting of any length becomes an AES-256 key.
        /// </summary>
        private static byte[] AppKey() => SHA256.HashData(Encoding.UTF8.GetBytes(GlobalSettings.Instance.ENCRYPTION_KEY));

        /// <summary>
        /// Aes.Create defaults to a random 256-bit key, so the result is 44 Base64 characters.
        /// </summary>
        public string GenerateKey()
        {
            using var aes = Aes.Create();
            return Convert.ToBase64String(aes.Key);
        }

        /// <summary>
        /// The size is bits/8 bytes: 256 gives 32, and 128 gives 16.
        /// </summary>
        public byte[] GenerateAesKey(int bits = 256) => RandomNumberGenerator.GetBytes(bits / 8);

        public byte[] GenerateIV() => RandomNumberGenerator.GetBytes(16);

        public async Task EncryptFileAsync(string inputPath, string outputPath, byte[] key, byte[] iv, CancellationToken ct = default)
        {
            await using var input = File.OpenRead(inputPath);
            await using var output = File.Create(outputPath);
            await EncryptFileAsync(input, output, key, iv, ct);
        }

        public async Task EncryptFileAsync(Stream input, Stream output, byte[] key, byte[] iv, CancellationToken ct = default)
        {
            using var aes = Aes.Create();
            // leaveOpen keeps the caller's stream usable after the CryptoStream is disposed; the
            // upload path reads its MemoryStream afterwards.
            await using var crypto = new CryptoStream(output, aes.CreateEncryptor(key, iv), CryptoStreamMode.Write, leaveOpen: true);
            await input.CopyToAsync(crypto, ct);
            // This writes the final padded block, without which the tail of the file would be
            // lost. Output is rounded up to the next 16 bytes: 20 bytes become 32, and exactly 32
            // become 48.
            await crypto.FlushFinalBlockAsync(ct);
        }

        public async Task DecryptFileAsync(string inputPath, string outputPath, byte[] key, byte[] iv, CancellationToken ct = default)
        {
            await using var input = File.OpenRead(inputPath);
            await using var output = File.Create(outputPath);
            await DecryptFileAsync(input, output, key, iv, ct);
        }

        public async Task DecryptFileAsync(Stream input, Stream output, byte[] key, byte[] iv, CancellationToken ct = default)
        {
            using var aes = Aes.Create();
            // Reading through the CryptoStream strips the PKCS7 padding at the end of the
            // ciphertext.
            await using var crypto = new CryptoStream(input, aes.CreateDecryptor(key, iv), CryptoStreamMode.Read, leaveOpen: true);
            await crypto.CopyToAsync(output, ct);
        }

        public string ComputeSha256Hex(string filePath)
        {
            using var stream = File.OpenRead(filePath);
            // Lowercase hex, 64 characters for the 32-byte hash.
            return Convert.ToHexStringLower(SHA256.HashData(stream));
        }

        /// <summary>
        /// Decodes Base64 and imports it as a PKCS#1 RSAPublicKey, not as PEM text. Nothing is
        /// chunked, so the data must fit one OAEP-SHA256 block (190 bytes for a 2048-bit key) or
        /// Encrypt throws.
        /// </summary>
        public byte[] EncryptRsa(byte[] data, string base64PemPublicKey)
        {
            using var rsa = RSA.Create();
            rsa.ImportRSAPublicKey(Convert.FromBase64String(base64PemPublicKey), out _);
            return rsa.Encrypt(data, RSAEncryptionPadding.OaepSHA256);
        }
    }
}
