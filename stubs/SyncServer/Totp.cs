// Stand-in for the backend's authenticator codes: RFC 6238 TOTP (HMAC-SHA1, 30 s, 6 digits) over base32 secrets.
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace SyncServer;

public static class Totp
{
    const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string NewSecret() => ToBase32(RandomNumberGenerator.GetBytes(20));

    /// <summary>The code of the given 30-second step.</summary>
    public static string Code(string secret, long step)
    {
        Span<byte> counter = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, step);
        var hash = HMACSHA1.HashData(FromBase32(secret), counter);
        var offset = hash[^1] & 0x0F;
        var value = (BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(offset)) & 0x7FFFFFFF) % 1_000_000;
        return value.ToString("D6");
    }

    public static long StepAt(DateTime utc) => new DateTimeOffset(utc, TimeSpan.Zero).ToUnixTimeSeconds() / 30;

    /// <summary>True when the code is that of the current step or of one step either side.</summary>
    public static bool Verify(string secret, string? code)
    {
        var step = StepAt(DateTime.UtcNow);
        code = code?.Trim();
        return code is { Length: 6 } && Enumerable.Range(-1, 3).Any(d => Code(secret, step + d) == code);
    }

    static string ToBase32(byte[] bytes)
    {
        var text = new System.Text.StringBuilder();
        for (int bit = 0; bit < bytes.Length * 8; bit += 5)
        {
            int chunk = 0;
            for (int i = 0; i < 5; i++)
            {
                int b = bit + i;
                chunk = chunk << 1 | (b < bytes.Length * 8 ? bytes[b / 8] >> 7 - b % 8 & 1 : 0);
            }
            text.Append(Alphabet[chunk]);
        }
        return text.ToString();
    }

    static byte[] FromBase32(string text)
    {
        var bits = text.TrimEnd('=').ToUpperInvariant().Select(c => Alphabet.IndexOf(c)).ToArray();
        var bytes = new byte[bits.Length * 5 / 8];
        for (int i = 0; i < bytes.Length * 8; i++)
            if ((bits[i / 5] >> 4 - i % 5 & 1) != 0) bytes[i / 8] |= (byte)(0x80 >> i % 8);
        return bytes;
    }
}
