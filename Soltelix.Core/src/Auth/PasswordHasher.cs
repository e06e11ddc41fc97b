/*
 * Produces and checks self-describing PBKDF2-SHA256 password records. Hash packs the version,
 * iteration count, salt and hash into one string. Verify parses those fields back and derives with
 * the stored count and stored hash length, not the current constants.
 */
using System.Security.Cryptography;

namespace Soltelix.Core.Auth;

/// <summary>
/// Hashování hesel — PBKDF2-SHA256 ze standardní knihovny .NET.
/// Záznam nese počet iterací, takže ověření funguje i po změně <see cref="Iterations"/>.
/// </summary>
public static class PasswordHasher
{
    private const int Iterations = 100_000;
    private const int SaltSize = 16;
    private const int HashSize = 32;

    /// <summary>"v1$&lt;iterace&gt;$&lt;sůl b64&gt;$&lt;hash b64&gt;"</summary>
    public static string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashSize);
        // For example, the result is "v1$100000$" followed by a 24-character base64 salt (16
        // bytes), a "$", and a 44-character base64 hash (32 bytes).
        return $"v1${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool Verify(string password, string encoded)
    {
        var parts = encoded.Split('$');
        // Any malformed record, whether it has the wrong field count, an unknown version or a
        // non-numeric count, returns false instead of throwing.
        if (parts.Length != 4 || parts[0] != "v1" || !int.TryParse(parts[1], out var iterations))
            return false;

        byte[] salt;
        byte[] expected;
        try
        {
            salt = Convert.FromBase64String(parts[2]);
            expected = Convert.FromBase64String(parts[3]);
        }
        catch (FormatException)
        {
            return false;
        }

        // Using expected.Length lets records with other hash sizes still verify. FixedTimeEquals
        // compares every byte without stopping at the first mismatch.
        var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}
