namespace PelbeRix.Core.Security;

public static class PackageListParser
{
    /// <summary>
    /// The "package:&lt;apk&gt;=&lt;name&gt;" lines of `pm list packages -f -3`. A failed run with no stdout
    /// throws with stderr as the message; a non-zero exit with usable output is still read.
    /// </summary>
    public static IReadOnlyList<string> Parse(int exitCode, string stdout, string stderr)
    {
        if (exitCode != 0 && string.IsNullOrWhiteSpace(stdout))
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(stderr) ? "adb pm list -3 failed." : stderr.Trim());
        return stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => line.StartsWith("package:", StringComparison.Ordinal))
            .ToList();
    }
}
