/*
 * Encrypts data under a key derived from a PIN. NewSalt supplies a salt, DeriveKey turns the PIN
 * and salt into a 32-byte key with PBKDF2-SHA256, and EncryptWithKey and DecryptWithKey apply
 * AES-GCM. To decrypt, a caller must keep the salt, so the same key can be derived again, and the
 * nonce returned by encryption.
 */
using System.Security.Cryptography;

namespace Soltelix.Core.Auth;

/// <summary>
/// Šifrování PINem — klíč z PINu a soli (PBKDF2-SHA256), šifra AES-GCM.
/// </summary>
public static class PinCrypto
{
    private const int Iterations = 100_000;
    private const int SaltSize = 16;
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] NewSalt() => RandomNumberGenerator.GetBytes(SaltSize);

    public static byte[] DeriveKey(string pin, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(pin, salt, Iterations, HashAlgorithmName.SHA256, KeySize);

    public static (byte[] Nonce, byte[] CiphertextAndTag) EncryptWithKey(byte[] plaintext, byte[] key)
    {
        // A fresh random 12-byte nonce is drawn on every call, because reusing a nonce with the
        // same AES-GCM key breaks its security.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plaintext, ciphertext, tag);
        // The output is the ciphertext followed by the 16-byte tag. For example, a 10-byte
        // plaintext yields 26 bytes.
        var combined = new byte[ciphertext.Length + TagSize];
        ciphertext.CopyTo(combined, 0);
        tag.CopyTo(combined, ciphertext.Length);
        return (nonce, combined);
    }

    public static byte[] DecryptWithKey(byte[] nonce, byte[] ciphertextAndTag, byte[] key)
    {
        // This splits the input by that layout, with the last 16 bytes as the tag. A wrong key,
        // such as one from a wrong PIN, or altered data makes Decrypt throw on tag mismatch
        // instead of returning bytes.
        var ciphertext = ciphertextAndTag[..^TagSize];
        var tag = ciphertextAndTag[^TagSize..];
        var plaintext = new byte[ciphertext.Length];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(nonce, ciphertext, tag, plaintext);
        return plaintext;
    }
}
