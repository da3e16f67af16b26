/*
 * Exercises the message and file encryption with keys from KeysManager. Short text goes through
 * plain RSA in fixed chunks, and long values such as a group private key go through a hybrid RSA
 * and AES wrap. Files use AES with an RSA-wrapped key and IV, and data is sealed with the app key
 * from GlobalSettings. Each test encrypts, checks the cipher size or its difference, and decrypts
 * back to the original.
 */
using System.Security.Cryptography;
using System.Text;
using Terminus.BLL.Services.Encryption;
using Terminus.BLL.Services.KeysManagerService;
using Terminus.Settings.Settings;

namespace Terminus.Tests;

// Encrypt<T> reads GlobalSettings, so this class shares the settings collection.
[Collection("Settings")]
public class EncryptionTests
{
    private readonly MessageEncryption _messages = new(new RSAHelper());
    private readonly EncryptionService _encryption = new();

    [Fact]
    public async Task TextRoundTripsThroughRsaIn190ByteChunks()
    {
        var (publicKey, privateKey) = await new KeysManager().GenerateKeysAsync();
        // The second pair's private key serves only to show that a foreign key fails.
        var (_, otherPrivateKey) = await new KeysManager().GenerateKeysAsync();

        // 190 'a' characters are 190 UTF-8 bytes, one full chunk, which becomes one 256-byte RSA
        // block.
        var oneChunk = new string('a', 190);
        var cipher = await _messages.EncryptMessageWithPublicKey(publicKey, oneChunk);
        Assert.Equal(256, Convert.FromBase64String(cipher).Length);
        Assert.Equal(oneChunk, await _messages.DecryptMessageWithPrivateKey(privateKey, cipher));

        // 196 bytes of Cyrillic (two bytes a letter) and ASCII take two RSA blocks.
        var longText = string.Concat(Enumerable.Repeat("привет, ", 14));
        // The 196 bytes split into a 190-byte chunk and a 6-byte chunk, so the cipher is two
        // blocks, 512 bytes.
        cipher = await _messages.EncryptMessageWithPublicKey(publicKey, longText);
        Assert.Equal(256 * 2, Convert.FromBase64String(cipher).Length);
        Assert.Equal(longText, await _messages.DecryptMessageWithPrivateKey(privateKey, cipher));

        // A key from another pair cannot open the blocks, which surfaces as a
        // CryptographicException.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => _messages.DecryptMessageWithPrivateKey(otherPrivateKey, cipher));
    }

    [Fact]
    public async Task GroupPrivateKeyTravelsInAHybridWrapForTheInvitee()
    {
        var (_, groupPrivateKey) = await new KeysManager().GenerateKeysAsync();
        var (inviteePublicKey, inviteePrivateKey) = await new KeysManager().GenerateKeysAsync();

        // A private key is far longer than one 190-byte chunk, so it goes through the hybrid wrap,
        // which returns an RSA-encrypted AES key next to the encrypted data.
        var (encryptedAesKey, encryptedData) = await _messages.HybridEncryptMessage(inviteePublicKey, groupPrivateKey);

        // The wrapped AES key fits in one RSA block, 256 bytes.
        Assert.Equal(256, Convert.FromBase64String(encryptedAesKey).Length);
        Assert.Equal(groupPrivateKey, await _messages.HybridDecryptMessage(inviteePrivateKey, encryptedAesKey, encryptedData));
    }

    [Fact]
    public async Task FileRoundTripsThroughAesWithItsKeyAndIvWrappedForTheParticipant()
    {
        var (publicKey, privateKey) = await new KeysManager().GenerateKeysAsync();
        var file = RandomNumberGenerator.GetBytes(100_000);
        var key = _encryption.GenerateAesKey();
        var iv = _encryption.GenerateIV();

        using var cipher = new MemoryStream();
        await _encryption.EncryptFileAsync(new MemoryStream(file), cipher, key, iv);
        // Padding always adds up to the next 16-byte block: 100000 is a multiple of 16, so the
        // formula gives 100000 + 16 - 0 = 100016 bytes.
        Assert.Equal(100_000 + 16 - 100_000 % 16, cipher.Length);

        // The receiver gets key and IV RSA-wrapped, as the attachment stores them.
        var wrappedKey = await _messages.EncryptBytesWithPublicKey(publicKey, key);
        var wrappedIv = await _messages.EncryptBytesWithPublicKey(publicKey, iv);
        // The stream is rewound so decryption reads the cipher from its start.
        cipher.Position = 0;
        using var plain = new MemoryStream();
        await _encryption.DecryptFileAsync(cipher, plain,
            await _messages.DecryptBytesWithPrivateKeyAsync(privateKey, wrappedKey),
            await _messages.DecryptBytesWithPrivateKeyAsync(privateKey, wrappedIv));

        Assert.Equal(file, plain.ToArray());
    }

    [Fact]
    public void UserPrivateKeyIsSealedWithTheAppEncryptionKey()
    {
        GlobalSettings.Instance.ENCRYPTION_KEY = "app-secret";
        var sealedKey = _encryption.Encrypt("user-private-key");

        // Sealing the same text twice gives different output, yet each one decrypts.
        Assert.NotEqual(sealedKey, _encryption.Encrypt("user-private-key"));
        Assert.Equal("user-private-key", _encryption.Decrypt<string>(sealedKey));

        GlobalSettings.Instance.ENCRYPTION_KEY = "another-secret";
        // With a different app key the sealed value no longer opens.
        Assert.ThrowsAny<Exception>(() => _encryption.Decrypt<string>(sealedKey));
        // The key is set back because GlobalSettings is shared by the settings collection.
        GlobalSettings.Instance.ENCRYPTION_KEY = "app-secret";
    }
}
