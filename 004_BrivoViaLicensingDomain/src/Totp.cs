/*
 * Generates and checks six-digit time-based codes from a shared base32 secret, using HMAC-SHA1
 * over 30-second steps. NewSecret and ProvisioningUri produce the secret and its otpauth URI.
 * CodeAt decodes the secret on every call, and Verify uses StepAt and CodeAt to accept codes up to
 * one step either side of now.
 */
using System.Security.Cryptography;
using System.Text;

namespace BrivoVia.Licensing.Domain;

/// <summary>RFC 6238 TOTP (30 sn, 6 hane, HMAC-SHA1).</summary>
public static class Totp
{
    private const int StepSeconds = 30;
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string NewSecret() => ToBase32(RandomNumberGenerator.GetBytes(20));

    public static bool IsRawBase32Secret(string value) => value.Length == 32 && value.All(c => Base32Alphabet.Contains(c));

    /// <summary>now anındaki zaman adımı.</summary>
    public static long StepAt(DateTimeOffset now) => now.ToUnixTimeSeconds() / StepSeconds;

    public static string CodeAt(string secret, long step)
    {
        Span<byte> counter = stackalloc byte[8];
        // Writes the step big-endian, with the most significant byte at index 0, so step 1 becomes
        // seven zero bytes followed by 0x01.
        for (int i = 7; i >= 0; i--) { counter[i] = (byte)(step & 0xFF); step >>= 8; }
        var hash = HMACSHA1.HashData(FromBase32(secret), counter);
        // The low nibble of the last hash byte picks an offset from 0 to 15, so the four bytes
        // read reach at most index 18 of the 20-byte SHA-1 hash.
        var offset = hash[^1] & 0x0F;
        // Clearing the top bit keeps the 31-bit value non-negative before the modulo; D6 keeps
        // leading zeros, so 42 becomes 000042.
        var value = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (value % 1_000_000).ToString("D6");
    }

    /// <summary>±1 adım tolerans; eşleşen ve lastUsedStep'ten büyük zaman adımı döner, yoksa null.</summary>
    public static long? Verify(string secret, string code, DateTimeOffset now, long lastUsedStep)
    {
        if (code is not { Length: 6 } || !code.All(char.IsAsciiDigit)) return null;
        var step = StepAt(now);
        for (long s = step - 1; s <= step + 1; s++)
        {
            // Skipping steps at or below lastUsedStep keeps a code from being accepted twice.
            if (s <= lastUsedStep) continue;
            if (CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(CodeAt(secret, s)), Encoding.ASCII.GetBytes(code))) return s;
        }
        return null;
    }

    public static string ProvisioningUri(string issuer, string account, string secret) =>
        $"otpauth://totp/{Uri.EscapeDataString(issuer)}:{Uri.EscapeDataString(account)}?secret={secret}&issuer={Uri.EscapeDataString(issuer)}&digits=6&period={StepSeconds}";

    private static string ToBase32(byte[] data)
    {
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b; bits += 8;
            while (bits >= 5) { sb.Append(Base32Alphabet[(buffer >> (bits - 5)) & 31]); bits -= 5; }
        }
        if (bits > 0) sb.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    private static byte[] FromBase32(string text)
    {
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in text.TrimEnd('=').ToUpperInvariant())
        {
            var v = Base32Alphabet.IndexOf(c);
            if (v < 0) throw new FormatException("Invalid base32 secret.");
            buffer = (buffer << 5) | v; bits += 5;
            if (bits >= 8) { bytes.Add((byte)((buffer >> (bits - 8)) & 0xFF)); bits -= 8; }
        }
        return bytes.ToArray();
    }
}
