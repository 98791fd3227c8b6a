namespace PelbeRix.Core.Detection;

/// <summary>
/// A catalog device: Protocol is brom, fastboot or download; Format is scatter, payload or odin.
/// </summary>
public sealed record CatalogRow(string Brand, string Model, string? Codename, string Soc, string Protocol, string Format);

public static class PublicModels
{
    /// <summary>
    /// The built-in catalog.
    /// </summary>
    public static IReadOnlyList<CatalogRow> All { get; } =
    [
        new("Xiaomi", "Redmi Note 8 Pro", "begonia", "MediaTek", "brom", "scatter"),
        new("Xiaomi", "Redmi 9", "lancelot", "MediaTek", "brom", "scatter"),
        new("Xiaomi", "Redmi Note 10", "mojito", "Qualcomm", "fastboot", "payload"),
        new("Xiaomi", "POCO F3", "alioth", "Qualcomm", "fastboot", "payload"),
        new("Google", "Pixel 6", "oriole", "Tensor", "fastboot", "payload"),
        new("Samsung", "Galaxy A51", "a51", "Exynos", "download", "odin"),
        new("Samsung", "Galaxy S21", "o1s", "Exynos", "download", "odin"),
        new("Samsung", "Galaxy A12", "a12", "MediaTek", "download", "odin")
    ];

    /// <summary>
    /// Rows of a models.csv: brand,model,codename,soc,protocol,format; an empty codename is null. A
    /// header row, comments and rows missing a field are skipped; a missing file gives none.
    /// </summary>
    public static IReadOnlyList<CatalogRow> ReadCsv(string path)
    {
        if (!File.Exists(path)) return [];
        var rows = new List<CatalogRow>();
        foreach (var line in File.ReadLines(path))
        {
            var fields = line.Split(',', StringSplitOptions.TrimEntries);
            if (line.TrimStart().StartsWith('#') || fields.Length != 6 ||
                fields[0].Equals("brand", StringComparison.OrdinalIgnoreCase) ||
                fields.Where((_, index) => index != 2).Any(field => field.Length == 0))
                continue;
            rows.Add(new CatalogRow(fields[0], fields[1], fields[2].Length > 0 ? fields[2] : null, fields[3], fields[4], fields[5]));
        }
        return rows;
    }
}
