/*
 * Converts bytes to lowercase hexadecimal, two characters per byte.
 */
using System.Security.Cryptography;

namespace BrivoVia.Licensing.Domain;

public static class Hex
{
    public static string Lower(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
