using System.Text.RegularExpressions;

namespace PelbeRix.Core.Security;

public static partial class ApkPull
{
    /// <summary>
    /// A pull is complete when adb exited 0, printed no "error:" or "failed to", left a non-empty
    /// file, and, where it prints "(N bytes in …)", N equals the local file's length.
    /// </summary>
    public static bool IsComplete(int exitCode, string output, long localLength)
    {
        if (exitCode != 0 || localLength <= 0 ||
            output.Contains("error:", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("failed to", StringComparison.OrdinalIgnoreCase))
            return false;
        var bytes = PulledBytes().Match(output);
        return !bytes.Success || long.TryParse(bytes.Groups[1].Value, out var reported) && reported == localLength;
    }

    [GeneratedRegex(@"\((\d+) bytes in ")]
    private static partial Regex PulledBytes();
}
