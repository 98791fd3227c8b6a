namespace PelbeRix.Core.Security;

/// <summary>
/// Walks the text of <c>dumpsys package</c>: the <c>Package [name] (hash):</c> blocks of the
/// top-level <c>Packages:</c> section (not the later "Hidden system packages:" copies), and the
/// component lines of the resolver tables, each with the intent actions it is filed under.
/// </summary>
internal static class PackageDump
{
    /// <summary>Each package block of the <c>Packages:</c> section: its name and its lines.</summary>
    public static IEnumerable<(string Name, List<string> Lines)> Packages(string dump)
    {
        var inPackages = false;
        string? name = null;
        var lines = new List<string>();
        foreach (var raw in Lines(dump))
        {
            if (raw.Length > 0 && !char.IsWhiteSpace(raw[0]))
            {
                // A top-level header ends the section; only "Packages:" opens it.
                if (name != null) yield return (name, lines);
                name = null;
                inPackages = raw.TrimEnd() == "Packages:";
                continue;
            }
            if (!inPackages) continue;
            var line = raw.Trim();
            if (line.StartsWith("Package [", StringComparison.Ordinal))
            {
                if (name != null) yield return (name, lines);
                var end = line.IndexOf(']', 9);
                name = end > 9 ? line[9..end] : null;
                lines = [];
                continue;
            }
            if (name != null && line.Length > 0) lines.Add(line);
        }
        if (name != null) yield return (name, lines);
    }

    /// <summary>
    /// The intent actions under which each package's components are filed in the resolver tables
    /// (the "Non-Data Actions:" headers and the filters' <c>Action: "..."</c> lines).
    /// </summary>
    public static Dictionary<string, HashSet<string>> ComponentActions(string dump)
    {
        var result = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var inTable = false;
        string? header = null;
        string? component = null;
        foreach (var raw in Lines(dump))
        {
            if (raw.Length > 0 && !char.IsWhiteSpace(raw[0]))
            {
                inTable = raw.Contains("Resolver Table:", StringComparison.Ordinal);
                header = component = null;
                continue;
            }
            if (!inTable) continue;
            var line = raw.Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith("Action: \"", StringComparison.Ordinal))
            {
                if (component != null) Add(result, component, line[9..].TrimEnd('"'));
                continue;
            }
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // "1a2b3c com.example/.Receiver filter 4d5e6f": a component line.
            if (parts.Length >= 2 && parts[1].Contains('/') && IsHex(parts[0]))
            {
                component = parts[1][..parts[1].IndexOf('/')];
                if (header != null) Add(result, component, header);
                continue;
            }
            // "android.app.action.DEVICE_ADMIN_ENABLED:" heads the components filed under that action;
            // any other heading ("Schemes:", "http:") ends it.
            if (line.EndsWith(':'))
            {
                header = parts.Length == 1 && line.Contains('.') ? line[..^1] : null;
                component = null;
            }
        }
        return result;
    }

    /// <summary>
    /// The permission entries that follow a "<paramref name="title"/>:" line of a block, e.g.
    /// "android.permission.INTERNET" or "android.permission.CAMERA: granted=true, flags=[ ]".
    /// </summary>
    public static IEnumerable<string> Section(List<string> lines, string title)
    {
        var index = lines.FindIndex(line => line == title + ":");
        if (index < 0) yield break;
        foreach (var line in lines.Skip(index + 1))
        {
            var name = line.Split(':', ' ')[0];
            // The next heading or key=value line ends the list.
            if (name.Length == 0 || !name.Contains('.') || name.Contains('=') || line.EndsWith(':')) yield break;
            yield return line;
        }
    }

    /// <summary>The value of a "key=value" field of a block ("null" and empty read as null).</summary>
    public static string? Value(List<string> lines, string key)
    {
        var prefix = key + "=";
        foreach (var line in lines)
        {
            string? value = null;
            // A field on its own line keeps the rest of the line (a versionName may hold spaces);
            // a field among others ("versionCode=1 minSdk=21") ends at the next space.
            if (line.StartsWith(prefix, StringComparison.Ordinal)) value = line[prefix.Length..].Trim();
            else if (line.Contains(" " + prefix, StringComparison.Ordinal))
                value = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).First(part => part.StartsWith(prefix, StringComparison.Ordinal))[prefix.Length..];
            if (value != null) return value is "" or "null" ? null : value;
        }
        return null;
    }

    public static IEnumerable<string> Lines(string text) => text.Replace("\r", "").Split('\n');

    private static bool IsHex(string text) => text.Length > 0 && text.All(Uri.IsHexDigit);

    private static void Add(Dictionary<string, HashSet<string>> map, string package, string action)
    {
        if (!map.TryGetValue(package, out var set)) map[package] = set = new HashSet<string>(StringComparer.Ordinal);
        set.Add(action);
    }
}
