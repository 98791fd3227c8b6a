namespace PelbeRix.Core.Diagnostics;

/// <summary>How one APK of a deep scan went: bytes, pull and analysis time, and where its result came from.</summary>
public sealed class ApkTiming(string packageName, long bytes, TimeSpan pull, TimeSpan analysis,
    bool pulled, bool fromCache, bool catalogHit, bool skipped, bool analyzed)
{
    public string PackageName { get; } = packageName;
    public long Bytes { get; } = bytes;
    public TimeSpan Pull { get; } = pull;
    public TimeSpan Analysis { get; } = analysis;
    /// <summary>The APK was pulled from the phone in this scan.</summary>
    public bool Pulled { get; } = pulled;
    /// <summary>The result was reused from the analysis cache (same APK digest).</summary>
    public bool FromCache { get; } = fromCache;
    /// <summary>The threat catalogue decided it by digest, without a pull.</summary>
    public bool CatalogHit { get; } = catalogHit;
    /// <summary>Left out by the byte budget or size limit.</summary>
    public bool Skipped { get; } = skipped;
    /// <summary>The engine analysed the APK.</summary>
    public bool Analyzed { get; } = analyzed;
}

public static class ApkTimingSummary
{
    /// <summary>
    /// One line: count, megabytes pulled, summed pull and analysis time against the wall time,
    /// cache/catalogue/skip counts and the <paramref name="top"/> slowest APKs.
    /// </summary>
    public static string Format(IReadOnlyList<ApkTiming> timings, TimeSpan wall, int top)
    {
        if (timings.Count == 0) return $"APK analizi: ölçüm yok · süre {StageClock.Seconds(wall)}";
        var pull = new TimeSpan(timings.Sum(item => item.Pull.Ticks));
        var analysis = new TimeSpan(timings.Sum(item => item.Analysis.Ticks));
        var megabytes = timings.Where(item => item.Pulled).Sum(item => item.Bytes) / 1048576.0;
        var slowest = timings.Where(item => item.Pull + item.Analysis > TimeSpan.Zero)
            .OrderByDescending(item => item.Pull + item.Analysis).Take(Math.Max(0, top))
            .Select(item => $"{item.PackageName} {StageClock.Seconds(item.Pull + item.Analysis)}").ToList();
        return $"APK analizi: {timings.Count} APK · {timings.Count(item => item.Pulled)} çekildi ({megabytes:0} MB) · "
            + $"çekme {StageClock.Seconds(pull)} · analiz {StageClock.Seconds(analysis)} · süre {StageClock.Seconds(wall)} · "
            + $"{timings.Count(item => item.FromCache)} önbellekten · {timings.Count(item => item.CatalogHit)} katalogdan · {timings.Count(item => item.Skipped)} atlandı"
            + (slowest.Count > 0 ? " · en yavaş: " + string.Join(", ", slowest) : "");
    }
}
