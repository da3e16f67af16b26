/*
 * RSA-2048 with OAEP-SHA256 on keys as KeysManager writes them (Base64 of PKCS#1 DER). Data longer
 * than one RSA block allows (190 bytes for 2048-bit keys) is cut into chunks whose ciphertexts are
 * joined; decryption cuts the ciphertext back into key-sized blocks.
 */
using System.Security.Cryptography;
using Terminus.BLL.Interfaces.Encryption;

namespace Terminus.BLL.Services.Encryption
{
    public class RSAHelper : IRSAHelper
    {
        private static readonly RSAEncryptionPadding Padding = RSAEncryptionPadding.OaepSHA256;

        public Task<byte[]> EncryptWithPublicKey(string publicKey, byte[] data)
        {
            using var rsa = RSA.Create();
            rsa.ImportRSAPublicKey(Convert.FromBase64String(publicKey), out _);

            // OAEP with SHA-256 takes up to keyBytes - 2*32 - 2 bytes per block.
            var chunkSize = rsa.KeySize / 8 - 2 * 32 - 2;
            using var output = new MemoryStream();
            for (var offset = 0; offset == 0 || offset < data.Length; offset += chunkSize)
            {
                var chunk = data.AsSpan(offset, Math.Min(chunkSize, data.Length - offset)).ToArray();
                output.Write(rsa.Encrypt(chunk, Padding));
            }
            return Task.FromResult(output.ToArray());
        }

        public Task<byte[]> DecryptWithPrivateKey(string privateKey, byte[] data)
        {
            using var rsa = RSA.Create();
            rsa.ImportRSAPrivateKey(Convert.FromBase64String(privateKey), out _);

            var blockSize = rsa.KeySize / 8;
            using var output = new MemoryStream();
            for (var offset = 0; offset < data.Length; offset += blockSize)
            {
                output.Write(rsa.Decrypt(data.AsSpan(offset, blockSize).ToArray(), Padding));
            }
            return Task.FromResult(output.ToArray());
        }
    }
}
