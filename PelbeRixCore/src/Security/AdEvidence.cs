using System.Globalization;

namespace PelbeRix.Core.Security;

/// <summary>How much app-open history <c>dumpsys usagestats</c> held. No events means "not measured", not "no ads".</summary>
public sealed class UsageCoverage
{
    /// <summary>App-open (activity resumed / moved to foreground) events read.</summary>
    public int Events { get; init; }
    /// <summary>Distinct packages among those events.</summary>
    public int Packages { get; init; }
    /// <summary>The events name the task root, so a pop-up can be told from the app's own screens.</summary>
    public bool HasTaskRoot { get; init; }
    public DateTime? First { get; init; }
    public DateTime? Last { get; init; }
    public bool HasEvents => Events > 0;
}

/// <summary>One time an app came to the front from another context.</summary>
/// <param name="Over">The app that was in front before it.</param>
/// <param name="Qualified">Opened over another app with no user cue: counts as an ad shown. Otherwise
/// benign: from the launcher, a notification, the lock screen or system UI.</param>
public sealed record AdShowEvent(string Over, bool Qualified);

public sealed class AdShowSummary
{
    /// <summary>Times the app opened while another app was in front, with no user cue.</summary>
    public int QualifiedEvents { get; init; }
    /// <summary>Launcher, notification or lock-screen openings: not counted as ads.</summary>
    public int BenignEvents { get; init; }
    /// <summary>How many different apps it opened over (variety).</summary>
    public int DistinctHosts { get; init; }
}

/// <summary>The foreground openings of one app in the usage history.</summary>
public sealed class AdShow(IReadOnlyList<AdShowEvent> events)
{
    /// <summary>Null when the app was seen in front but never came there from another context.</summary>
    public AdShowSummary? Summary { get; } = events.Count == 0 ? null : new AdShowSummary
    {
        QualifiedEvents = events.Count(item => item.Qualified),
        BenignEvents = events.Count(item => !item.Qualified),
        DistinctHosts = events.Where(item => item.Qualified).Select(item => item.Over).Distinct(StringComparer.Ordinal).Count(),
    };
}

/// <summary>
/// Ad evidence from <c>dumpsys usagestats</c> event lines
/// (<c>time="..." type=ACTIVITY_RESUMED package=... taskRootPackage=...</c>).
/// </summary>
public static class AdEvidence
{
    /// <summary>A notification for the app this close before it opens makes the opening user-driven.</summary>
    private static readonly TimeSpan NotificationWindow = TimeSpan.FromSeconds(60);

    private sealed record UsageEvent(DateTime? Time, string Type, string Package, string? TaskRoot);

    /// <summary>
    /// Per app seen in front: each time it came to the front from another app, classed as
    /// qualified (over another app, no user cue) or benign (from the launcher, a notification,
    /// the lock screen or system UI). Openings inside the front app's own task are not counted.
    /// </summary>
    public static IReadOnlyDictionary<string, AdShow> Read(string usageStatsDump)
    {
        var shows = new Dictionary<string, List<AdShowEvent>>(StringComparer.Ordinal);
        var notified = new Dictionary<string, (DateTime? Time, int Index)>(StringComparer.Ordinal);
        // The app in front, and the app it came up over (which returning to is not an opening).
        string? front = null, openedOver = null;
        bool keyguard = false, screenOff = false;
        var index = 0;
        foreach (var item in Events(usageStatsDump))
        {
            index++;
            switch (item.Type)
            {
                // Locking or switching off the screen loses which app was in front.
                case "KEYGUARD_SHOWN": keyguard = true; front = openedOver = null; continue;
                case "SCREEN_NON_INTERACTIVE": screenOff = true; front = openedOver = null; continue;
                case "KEYGUARD_HIDDEN": keyguard = false; continue;
                case "SCREEN_INTERACTIVE": screenOff = false; continue;
                case "NOTIFICATION_INTERRUPTION" or "NOTIFICATION_SEEN" or "USER_INTERACTION":
                    notified[item.Package] = (item.Time, index); continue;
            }
            if (!IsOpen(item.Type)) continue;
            if (!shows.TryGetValue(item.Package, out var list)) shows[item.Package] = list = [];
            if (item.Package == front) continue;
            var over = front;
            front = item.Package;
            if (item.Package == openedOver)
            {
                // Back to the app the closed screen had come up over.
                openedOver = null;
                continue;
            }
            openedOver = over;
            if (IsLauncher(item.Package) || IsSystemUi(item.Package)) continue;
            bool? qualified =
                keyguard || screenOff ? false
                // No app was known to be in front.
                : over is null ? null
                : IsLauncher(over) || RecentlyNotified(notified, item, index) || IsSystemUi(over) ? false
                // The front app opened this screen in its own task (a share, a link): not a pop-up.
                : item.TaskRoot is { } root && root != item.Package ? null
                : true;
            if (qualified is { } ad) list.Add(new AdShowEvent(over ?? "", ad));
        }
        return shows.ToDictionary(pair => pair.Key, pair => new AdShow(pair.Value), StringComparer.Ordinal);
    }

    /// <summary>How many app-open events the dump holds, over how many apps and which time span.</summary>
    public static UsageCoverage Coverage(string usageStatsDump)
    {
        var opens = Events(usageStatsDump).Where(item => IsOpen(item.Type)).ToList();
        var times = opens.Where(item => item.Time.HasValue).Select(item => item.Time!.Value).ToList();
        return new UsageCoverage
        {
            Events = opens.Count,
            Packages = opens.Select(item => item.Package).Distinct(StringComparer.Ordinal).Count(),
            HasTaskRoot = opens.Any(item => item.TaskRoot != null),
            First = times.Count > 0 ? times.Min() : null,
            Last = times.Count > 0 ? times.Max() : null,
        };
    }

    /// <summary>
    /// The pop-up attribution gap: with events present, pop-ups can be told from an app's own
    /// screens only when the Android version names the task root and the dump carries it. An empty
    /// history is the usage gap's to report, not this one's.
    /// </summary>
    public static AnalysisGap? PopupGapFor(UsageCoverage coverage, bool hasTaskRoot)
    {
        if (!coverage.HasEvents || hasTaskRoot && coverage.HasTaskRoot) return null;
        return AnalysisGap.Note(AnalysisGapCode.PopupAttributionLimited,
            "Bu Android sürümünün kullanım kaydı görev kökünü vermiyor; açılır pencerenin hangi uygulamanın üstünde açıldığı kesin ayrılamadı.");
    }

    private static bool RecentlyNotified(Dictionary<string, (DateTime? Time, int Index)> notified, UsageEvent item, int index)
    {
        if (!notified.TryGetValue(item.Package, out var last)) return false;
        return item.Time is { } now && last.Time is { } then
            ? now - then <= NotificationWindow && now >= then
            : index - last.Index <= 3;
    }

    private static bool IsOpen(string type) => type is "ACTIVITY_RESUMED" or "MOVE_TO_FOREGROUND" or "1";

    private static bool IsLauncher(string package) =>
        package.Contains("launcher", StringComparison.OrdinalIgnoreCase) || package is "com.miui.home" or "com.android.quickstep";

    private static bool IsSystemUi(string package) => package is "android" or "com.android.systemui";

    /// <summary>
    /// The event lines of the "Last 24 hour events" sections (every user's), or, in a dump without
    /// such a header, every event line. Lines without a type or package are skipped.
    /// </summary>
    private static IEnumerable<UsageEvent> Events(string dump)
    {
        var lines = dump.Replace("\r", "").Split('\n');
        var sectioned = dump.Contains("Last 24 hour events", StringComparison.Ordinal);
        var inEvents = !sectioned;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith("Last 24 hour events", StringComparison.Ordinal)) { inEvents = true; continue; }
            if (!line.StartsWith("time=", StringComparison.Ordinal))
            {
                if (sectioned) inEvents = false;
                continue;
            }
            if (!inEvents) continue;
            var type = Field(line, "type");
            var package = Field(line, "package");
            if (type is null || package is null) continue;
            yield return new UsageEvent(ParseTime(Quoted(line, "time")), type, package, Field(line, "taskRootPackage"));
        }
    }

    private static string? Field(string line, string key)
    {
        var at = line.IndexOf(" " + key + "=", StringComparison.Ordinal);
        if (at < 0) return null;
        var start = at + key.Length + 2;
        var end = line.IndexOf(' ', start);
        var value = end < 0 ? line[start..] : line[start..end];
        return value is "" or "null" ? null : value;
    }

    private static string? Quoted(string line, string key)
    {
        var start = line.IndexOf(key + "=\"", StringComparison.Ordinal);
        if (start < 0) return null;
        start += key.Length + 2;
        var end = line.IndexOf('"', start);
        return end < 0 ? null : line[start..end];
    }

    private static readonly string[] TimeFormats = ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.fff", "MM-dd HH:mm:ss", "MM-dd HH:mm:ss.fff"];

    private static DateTime? ParseTime(string? text) =>
        text != null && DateTime.TryParseExact(text, TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time) ? time : null;
}
