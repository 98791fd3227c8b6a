namespace PelbeRix.Core.Security;

/// <summary>
/// What the engine knows of one app: identity and catalogue inputs (name, APK path, signing
/// certificate, APK SHA-256), where it came from, and the phone report, package-dump behaviour,
/// installer and ad evidence read for it, with the scan's analysis gaps.
/// </summary>
public sealed record SecurityFacts(string PackageName, string ApkPath)
{
    public string? Certificate { get; init; }
    public string? Sha256 { get; init; }
    /// <summary>The installer is exactly "com.android.vending"; null when the installer is unknown.</summary>
    public bool? FromPlayStore { get; init; }
    public bool IsSystemApp { get; init; }
    public PhoneApp? Phone { get; init; }
    public AppBehavior? Behavior { get; init; }
    public InstallSignal? Install { get; init; }
    public AdShow? Ads { get; init; }
    public IReadOnlyList<AnalysisGap> Gaps { get; init; } = [];
}
