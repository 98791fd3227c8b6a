using System.Text.Json;

namespace PelbeRix.Core.Security;

/// <summary>
/// Verdicts of analysed APKs kept in <c>folder</c> as one JSON file per APK SHA-256, so the same
/// APK is not pulled and analysed again.
/// </summary>
public sealed class ApkAnalysisCache(string folder)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The verdict stored for this digest; null when there is none or it cannot be read.</summary>
    public SecurityVerdict? TryGet(string sha256)
    {
        var path = PathOf(sha256);
        if (path is null || !File.Exists(path)) return null;
        try
        {
            var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path), Json);
            if (stored is null) return null;
            var decision = stored.Decision is { } d
                ? Decision.Create(d.Trust, d.Evidence, d.Gaps, d.ApkAnalyzed, d.PcCertificateKnown, d.Unverified)
                : null;
            return new SecurityVerdict(stored.Level, stored.Badge, stored.Headline, stored.Summary, stored.Signals, decision);
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            return null;
        }
    }

    public void Put(string sha256, SecurityVerdict verdict)
    {
        var path = PathOf(sha256);
        if (path is null) return;
        var decision = verdict.Decision is { } d
            ? new StoredDecision(d.Context.Trust, [.. d.Evidence], [.. d.Gaps], d.ApkAnalyzed, d.PcCertificateKnown, d.Unverified)
            : null;
        Directory.CreateDirectory(folder);
        // Written aside and moved in, so a reader never sees half a file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(
            new Stored(verdict.Level, verdict.Badge, verdict.Headline, verdict.Summary, [.. verdict.Signals], decision), Json));
        File.Move(temporary, path, overwrite: true);
    }

    private string? PathOf(string sha256)
    {
        var digest = ApkDigest.First(sha256);
        return digest.Length == 0 ? null : Path.Combine(folder, digest + ".json");
    }

    private sealed record Stored(ScanLevel Level, string Badge, string Headline, string Summary, List<SecuritySignal> Signals, StoredDecision? Decision);

    private sealed record StoredDecision(TrustBasis Trust, List<Evidence> Evidence, List<AnalysisGap> Gaps, bool ApkAnalyzed,
        bool? PcCertificateKnown, string? Unverified);
}
