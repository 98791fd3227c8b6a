namespace PelbeRix.Core.Security;

/// <summary>The decision for an app whose APK analysis timed out, was stopped or failed.</summary>
public static class BlockVerdict
{
    public static Decision NotAnalyzed(string detail) =>
        Decision.Create(TrustBasis.None, [], []).WithApkNotAnalyzed(detail, risky: true);
}

/// <summary>The catalogue checked again with the digests the APK analysis measured.</summary>
public static class CatalogRematch
{
    /// <summary>
    /// A match on the APK's SHA-256 or on its certificate (by SHA-256, else SHA-1) is added unless
    /// the decision already holds it; otherwise the decision is returned unchanged.
    /// </summary>
    public static Decision Apply(Decision decision, string packageName, string sha256, string? certificateSha256, string? certificateSha1)
    {
        var catalog = ThreatCatalog.Current;
        var match = catalog.FindMatch(packageName, null, certificateSha256, sha256);
        if (match is not { Basis: > ThreatMatchBasis.ApkPath } && !string.IsNullOrEmpty(certificateSha1))
            match = catalog.FindMatch(packageName, null, certificateSha1, sha256);
        if (match is not { Basis: > ThreatMatchBasis.ApkPath }) return decision;
        var evidence = match.ToEvidence(catalog.Version);
        return decision.Evidence.Any(item => item.RuleId == evidence.RuleId && item.Title == evidence.Title)
            ? decision
            : decision.Combine([evidence]);
    }
}

/// <summary>Analysis gaps from a failed analysis or from the limits the engine reports.</summary>
public static class ApkAnalysisGaps
{
    public static (AnalysisGapCode Code, string Detail) FromException(Exception exception) => exception switch
    {
        InvalidDataException => (AnalysisGapCode.UnsupportedFormat, "APK dosyası açılamadı: " + exception.Message),
        IOException or UnauthorizedAccessException => (AnalysisGapCode.PullFailed, "APK dosyası okunamadı: " + exception.Message),
        _ => (AnalysisGapCode.AnalysisFailed, "APK analizi tamamlanamadı: " + exception.Message),
    };

    /// <summary>
    /// Each engine limit becomes a gap: size and split/OBB limits are notes, anything else means the
    /// content was not fully analysed.
    /// </summary>
    public static Decision ApplyLimits(Decision decision, IReadOnlyList<string> limits)
    {
        if (limits.Count == 0) return decision;
        return decision.WithGaps(limits.Select(limit =>
        {
            var text = limit.ToLowerInvariant();
            var code = text.Contains("size") || text.Contains("boyut") ? AnalysisGapCode.ApkTooLargeToScan
                : text.Contains("obb") || text.Contains("split") || text.Contains("bundle") ? AnalysisGapCode.BundleOrObbOutOfScope
                : AnalysisGapCode.NotAnalyzed;
            return new AnalysisGap(code, limit, code == AnalysisGapCode.NotAnalyzed);
        }));
    }
}

/// <summary>One observation of the live observer (Family "runtime").</summary>
public sealed class RuntimeBehaviorEvidence(string id, string detail)
{
    public string Id { get; } = id;
    public string Detail { get; } = detail;
}

public static class RuntimeEvidencePolicy
{
    /// <summary>
    /// The live observer watches which app comes to the front over another: its observations are
    /// one piece of correlated ad evidence, moderate once seen more than once.
    /// </summary>
    public static Decision Merge(Decision decision, IEnumerable<RuntimeBehaviorEvidence> observations)
    {
        var seen = observations.ToList();
        if (seen.Count == 0) return decision;
        return decision.Combine([new Evidence("SV-RT-ADWARE-CORRELATED", SecurityEngine.RuleSet, EvidenceKind.RuntimeObservation,
            seen.Count > 1 ? EvidenceStrength.Moderate : EvidenceStrength.WeakCorroborated, "PhoneWatch",
            "Canlı gözlemde reklam davranışı", string.Join(" · ", seen.Select(item => item.Detail).Distinct()), 30, ThreatCategory.Adware)]);
    }
}
