namespace PelbeRix.Core.Security;

/// <summary>Who installed a package and which version is on the phone, as <c>dumpsys package</c> says.</summary>
public sealed class InstallSignal(string installer, string? version)
{
    /// <summary>The installer package ("com.android.vending" for Play), or "" when none is recorded (sideloaded).</summary>
    public string Installer { get; } = installer;
    public string? Version { get; } = version;
}

public static partial class SecurityEngine
{
    /// <summary>Installer (<c>installerPackageName=</c>) and <c>versionName=</c> of every package in the dump.</summary>
    public static IReadOnlyDictionary<string, InstallSignal> ReadInstalled(string packageCatalog)
    {
        var installed = new Dictionary<string, InstallSignal>(StringComparer.Ordinal);
        foreach (var (name, lines) in PackageDump.Packages(packageCatalog))
            installed.TryAdd(name, new InstallSignal(
                PackageDump.Value(lines, "installerPackageName") ?? "",
                PackageDump.Value(lines, "versionName")));
        return installed;
    }
}
