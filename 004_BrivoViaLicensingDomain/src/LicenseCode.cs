using System.Security.Cryptography;
using System.Text;

namespace BrivoVia.Licensing.Domain;

public static class LicenseCode
{
    /// <summary>
    /// 32 symbols with no I, O, 0 or 1, so similar-looking characters are not confused.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const int Groups = 4;
    private const int GroupLength = 4;

    public static string Generate()
    {
        var chars = new char[Groups * GroupLength];
        for (var i = 0; i < chars.Length; i++)
        {
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        }

        var body = string.Join('-', Enumerable.Range(0, Groups).Select(g => new string(chars, g * GroupLength, GroupLength)));
        return "TORDEREX-" + body;
    }

    /// <summary>
    /// Accepts any case, spaces and dashes, with or without the TORDEREX prefix. Returns the
    /// 16-character body, or null for any other character or length.
    /// </summary>
    public static string? Normalize(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return null;
        }

        var text = input.Trim().ToUpperInvariant();
        var sb = new StringBuilder();
        // The prefix that Generate writes is dropped first, since its 'O' is not in the alphabet.
        foreach (var raw in text.StartsWith("TORDEREX", StringComparison.Ordinal) ? text[8..] : text)
        {
            if (raw is ' ' or '-')
            {
                continue;
            }

            if (Alphabet.IndexOf(raw) < 0)
            {
                return null;
            }

            sb.Append(raw);
        }

        var core = sb.ToString();
        return core.Length == Groups * GroupLength ? core : null;
    }

    public static string? Hash(string? input)
    {
        var normalized = Normalize(input);
        // The domain prefix keeps these hashes apart from other SHA-256 uses. Equivalent spellings
        // of one code give the same hash.
        return normalized is null ? null : Hex.Lower(SHA256.HashData(Encoding.UTF8.GetBytes(HashDomain + normalized)));
    }

    public static string Hint(string code)
    {
        // Throws if the code does not normalize, so callers must pass a valid code.
        var normalized = Normalize(code)!;
        return normalized[^4..];
    }

    private const string HashDomain = "brivovia-license-code-v1\n";
}
