namespace PelbeRix.Core.Parsing;

public static class ScatterParser
{
    /// <summary>
    /// The partition_name values of a MediaTek scatter file, in file order.
    /// </summary>
    public static IReadOnlyList<string> PartitionNames(string text)
    {
        var names = new List<string>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim().TrimStart('-').Trim();
            if (!line.StartsWith("partition_name", StringComparison.OrdinalIgnoreCase)) continue;
            var colon = line.IndexOf(':');
            if (colon < 0) continue;
            var name = line[(colon + 1)..].Trim();
            if (name.Length > 0) names.Add(name);
        }
        return names;
    }
}

public static class BuildPropParser
{
    /// <summary>
    /// build.prop "key=value" lines; comments and lines without '=' are skipped, empty values are kept,
    /// and the first definition of a key wins as it does for read-only properties.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Parse(string text)
    {
        var properties = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            var equals = line.IndexOf('=');
            if (line.StartsWith('#') || equals <= 0) continue;
            properties.TryAdd(line[..equals].Trim(), line[(equals + 1)..].Trim());
        }
        return properties;
    }
}

public static class SamsungPackageNames
{
    private static readonly string[] Roles = ["HOME_CSC", "CSC", "AP", "BL", "CP"];

    /// <summary>
    /// The Odin package role of a file named AP_…, BL_…, CP_…, CSC_… or HOME_CSC_…, from a path or an
    /// archive entry name; null for any other file.
    /// </summary>
    public static string? Role(string path)
    {
        var name = path[(path.LastIndexOfAny(['/', '\\']) + 1)..];
        return Roles.FirstOrDefault(role => name.StartsWith(role + "_", StringComparison.OrdinalIgnoreCase));
    }
}
