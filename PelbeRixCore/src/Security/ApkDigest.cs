namespace PelbeRix.Core.Security;

public static class ApkDigest
{
    /// <summary>
    /// The first SHA-256 (64 hex digits, lowercase) of a field that may list several, one per split
    /// APK; "" when there is none.
    /// </summary>
    public static string First(string? digests) =>
        (digests ?? "").Split([',', ';', '|', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(item => item.Length == 64 && item.All(Uri.IsHexDigit))?.ToLowerInvariant() ?? "";

    /// <summary>The digest in groups of eight for reading; "Yok" when there is none.</summary>
    public static string Display(string sha256) =>
        string.IsNullOrWhiteSpace(sha256) ? "Yok" : string.Join(" ", sha256.Trim().Chunk(8).Select(part => new string(part)));
}
