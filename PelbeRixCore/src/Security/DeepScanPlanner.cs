namespace PelbeRix.Core.Security;

public sealed record DeepScanCandidate(string PackageName, string ApkPath, Decision? Decision);

public sealed class DeepScanSkip(DeepScanCandidate candidate, string detail, bool risky)
{
    public DeepScanCandidate Candidate { get; } = candidate;
    public string Detail { get; } = detail;
    /// <summary>The app has risk evidence, so it must not be shown as clean.</summary>
    public bool Risky { get; } = risky;
}

public sealed class DeepScanPlan(
    IReadOnlyList<DeepScanCandidate> selected, IReadOnlyList<DeepScanCandidate> notNeeded, IReadOnlyList<DeepScanSkip> skipped)
{
    /// <summary>Pulled and analysed.</summary>
    public IReadOnlyList<DeepScanCandidate> Selected { get; } = selected;
    /// <summary>Quick check only: a trusted identity and no risk evidence.</summary>
    public IReadOnlyList<DeepScanCandidate> NotNeededList { get; } = notNeeded;
    /// <summary>Left out by the quota or the limit; not analysed.</summary>
    public IReadOnlyList<DeepScanSkip> Skipped { get; } = skipped;
}

public static class DeepScanPlanner
{
    /// <summary>The package name is safe and the APK path is one the phone may be asked to pull.</summary>
    public static bool IsEligible(DeepScanCandidate candidate) =>
        PackageGuard.IsSafeName(candidate.PackageName) && PackageGuard.IsListedPath(candidate.ApkPath);

    /// <summary>
    /// The riskiest apps first, up to <paramref name="quota"/> in all and at most
    /// <paramref name="limit"/> without risk evidence. Apps that are not eligible are left to the
    /// caller.
    /// </summary>
    public static DeepScanPlan Plan(IReadOnlyList<DeepScanCandidate> candidates, int quota, int limit)
    {
        var selected = new List<DeepScanCandidate>();
        var notNeeded = new List<DeepScanCandidate>();
        var skipped = new List<DeepScanSkip>();
        var plain = 0;
        foreach (var candidate in candidates.Where(IsEligible).OrderByDescending(item => item.Decision?.Level ?? ScanLevel.Clean))
        {
            var risky = candidate.Decision is { Level: not ScanLevel.Clean };
            if (!risky && candidate.Decision is { Context.Trust: not TrustBasis.None })
                notNeeded.Add(candidate);
            else if (selected.Count >= quota)
                skipped.Add(new DeepScanSkip(candidate, $"Derin analiz kotası ({quota} uygulama) doldu; APK içeriği taranmadı.", risky));
            else if (!risky && plain >= limit)
                skipped.Add(new DeepScanSkip(candidate, $"Risk kanıtı olmayan uygulamalar için derin analiz sınırı ({limit}) doldu; APK içeriği taranmadı.", false));
            else
            {
                selected.Add(candidate);
                if (!risky) plain++;
            }
        }
        return new DeepScanPlan(selected, notNeeded, skipped);
    }
}
