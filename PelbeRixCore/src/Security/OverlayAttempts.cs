using System.Globalization;
using System.Text.RegularExpressions;

namespace PelbeRix.Core.Security;

/// <summary>What <c>appops get &lt;pkg&gt; SYSTEM_ALERT_WINDOW</c> says about one app.</summary>
/// <param name="rejectedAgo">How long ago Android last refused the app a window over other apps.</param>
public sealed class OverlayAttempt(TimeSpan? rejectedAgo)
{
    /// <summary>
    /// The app tried to draw over other apps in the last 24 hours and Android refused it. Not a
    /// shown ad: clean apps do this too.
    /// </summary>
    public bool RecentlyRejected { get; } = rejectedAgo <= TimeSpan.FromHours(24);
}

/// <summary>Reads the overlay probe: an <c>@pkg</c> line, then that package's appops output.</summary>
public static partial class OverlayAttempts
{
    /// <summary>
    /// One entry per package with a SYSTEM_ALERT_WINDOW line; "No operations." gives none. The
    /// last refusal is read from "rejectTime=+1h2m3s ago" or an access log's "Reject: ... (-1h2m3s)".
    /// </summary>
    public static Dictionary<string, OverlayAttempt> Parse(string appOpsDump)
    {
        var result = new Dictionary<string, OverlayAttempt>(StringComparer.Ordinal);
        string? package = null;
        var listed = false;
        TimeSpan? rejected = null;
        foreach (var raw in appOpsDump.Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith('@'))
            {
                Flush();
                package = line[1..].Trim();
                continue;
            }
            if (package is null) continue;
            listed |= line.Contains("SYSTEM_ALERT_WINDOW: ", StringComparison.Ordinal);
            foreach (Match match in RejectAgo().Matches(line))
                rejected = Shorter(rejected, Duration(match.Groups[1].Value));
        }
        Flush();
        return result;

        void Flush()
        {
            if (package != null && listed) result[package] = new OverlayAttempt(rejected);
            listed = false;
            rejected = null;
        }
    }

    private static TimeSpan? Shorter(TimeSpan? a, TimeSpan? b) => a is null ? b : b is null ? a : a < b ? a : b;

    /// <summary>"1d2h3m4s5ms" as a time span; null when no part is readable.</summary>
    private static TimeSpan? Duration(string text)
    {
        var total = TimeSpan.Zero;
        var any = false;
        foreach (Match part in DurationPart().Matches(text))
        {
            var value = double.Parse(part.Groups[1].Value, CultureInfo.InvariantCulture);
            total += part.Groups[2].Value switch
            {
                "d" => TimeSpan.FromDays(value),
                "h" => TimeSpan.FromHours(value),
                "m" => TimeSpan.FromMinutes(value),
                "s" => TimeSpan.FromSeconds(value),
                _ => TimeSpan.FromMilliseconds(value),
            };
            any = true;
        }
        return any ? total : null;
    }

    [GeneratedRegex(@"(?:rejectTime=\+|Reject:[^(]*\(-)((?:\d+(?:ms|d|h|m|s))+)")]
    private static partial Regex RejectAgo();

    [GeneratedRegex(@"(\d+)(ms|d|h|m|s)")]
    private static partial Regex DurationPart();
}
