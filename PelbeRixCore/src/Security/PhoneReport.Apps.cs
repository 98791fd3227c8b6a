using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeRix.Core.Security;

/// <summary>
/// One app as the on-phone helper (<c>com.pelberix.scan</c>) reports it in
/// <c>files/scan/report.json</c>: the preferred source for label, version, path, installer,
/// certificate, digest and icon.
/// </summary>
public sealed class PhoneApp
{
    [JsonPropertyName("packageName")] public string PackageName { get; init => field = value ?? ""; } = "";
    [JsonPropertyName("label")] public string? Label { get; init; }
    [JsonPropertyName("version")] public string? Version { get; init; }
    /// <summary>The installer package; only meaningful when <see cref="InstallerKnown"/> is true.</summary>
    [JsonPropertyName("installer")] public string Installer { get; init => field = value ?? ""; } = "";
    [JsonPropertyName("installerKnown")] public bool InstallerKnown { get; init; }
    [JsonPropertyName("apkPath")] public string? ApkPath { get; init; }
    /// <summary>SHA-256 of the APK; split APKs may carry several digests.</summary>
    [JsonPropertyName("sha256")] public string? Sha256 { get; init; }
    /// <summary>Signing certificate digest.</summary>
    [JsonPropertyName("certificate")] public string? Certificate { get; init; }
    [JsonPropertyName("iconBase64")] public string? IconBase64 { get; init; }
}

public static partial class PhoneReport
{
    private sealed class Document
    {
        [JsonPropertyName("apps")] public List<PhoneApp>? Apps { get; init; }
    }

    /// <summary>
    /// Reads the helper's report.json into its apps. Null when there is no report (empty text, not
    /// JSON, or no "apps" array), so the caller can tell a missing report from an empty one.
    /// Entries without a package name are dropped.
    /// </summary>
    public static IReadOnlyList<PhoneApp>? Read(string reportJson)
    {
        if (string.IsNullOrWhiteSpace(reportJson)) return null;
        try
        {
            var document = JsonSerializer.Deserialize<Document>(reportJson.Trim());
            return document?.Apps?.Where(app => app is { PackageName.Length: > 0 }).ToList();
        }
        catch (JsonException) { return null; }
    }
}
