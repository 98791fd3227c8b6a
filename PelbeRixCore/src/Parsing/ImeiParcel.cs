using System.Globalization;
using System.Text;

namespace PelbeRix.Core.Parsing;

public static class ImeiParcel
{
    /// <summary>
    /// Decodes the Parcel dump of `service call iphonesubinfo`: 32-bit words, the first the status (0 for
    /// no exception), the second the string length, then UTF-16 characters two to a word, low half
    /// first. A 14 to 16 digit string is an IMEI; anything else gives none.
    /// </summary>
    public static IReadOnlyList<string> Read(string output)
    {
        var words = new List<uint>();
        foreach (var line in output.Split('\n'))
        {
            var colon = line.IndexOf(": ", StringComparison.Ordinal);
            if (colon < 0 || !line[..colon].Trim().StartsWith("0x", StringComparison.Ordinal)) continue;
            var quote = line.IndexOf('\'', colon);
            var hex = quote < 0 ? line[(colon + 2)..] : line[(colon + 2)..quote];
            foreach (var token in hex.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (token.Length != 8 || !uint.TryParse(token, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var word))
                    return [];
                words.Add(word);
            }
        }
        if (words.Count < 2 || words[0] != 0 || words[1] > 64) return [];
        var length = (int)words[1];
        var text = new StringBuilder();
        for (var index = 0; index < length; index++)
        {
            var at = 2 + index / 2;
            if (at >= words.Count) return [];
            text.Append((char)(index % 2 == 0 ? words[at] & 0xFFFF : words[at] >> 16));
        }
        var value = text.ToString();
        return value.Length is >= 14 and <= 16 && value.All(char.IsAsciiDigit) ? [value] : [];
    }
}
