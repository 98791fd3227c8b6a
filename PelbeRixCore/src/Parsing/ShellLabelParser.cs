namespace PelbeRix.Core.Parsing;

/// <summary>
/// What the on-device ShellLabels tool reads for one package without installing an APK.
/// </summary>
public sealed record ShellAppInfo(string Package, string? Label, string? Version, string? IconBase64);

public static class ShellLabelParser
{
    /// <summary>
    /// One line per package from com.pelberix.scan.ShellLabels: package, label, version name and
    /// the PNG icon as base64, tab-separated; an empty field is null. Lines without a package are
    /// skipped.
    /// </summary>
    public static IReadOnlyList<ShellAppInfo> Parse(string output)
    {
        var apps = new List<ShellAppInfo>();
        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = line.TrimEnd('\r').Split('\t');
            if (fields.Length < 2 || !Security.PackageGuard.IsSafeName(fields[0])) continue;
            string? Field(int index) => fields.Length > index && fields[index].Trim().Length > 0 ? fields[index].Trim() : null;
            apps.Add(new ShellAppInfo(fields[0], Field(1), Field(2), Field(3)));
        }
        return apps;
    }
}
