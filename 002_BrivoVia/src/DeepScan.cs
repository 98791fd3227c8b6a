/*
 * Inspects app APKs with the BrivoVia DEX engine and folds each correlation report into the app's
 * SecurityVerdict. A shared Gates instance holds the throttles for one scan. It limits adb and
 * analysis work to two at a time and staged work to four, lets only one caller wait for a
 * reconnect, and carries an Abort token that turns an abort into an "unavailable" verdict.
 * InspectCoreAsync checks the file size and runs the engine under a timeout. ApplyReport then runs
 * the optional identity hook, Merge, the PC-side marking, the catalog rematch and the analysis
 * limits, in that order. Most failures come back as analysis gaps on the verdict rather than as
 * exceptions.
 */
using System.IO;
using PelbeRix.Core.Abstractions;
using PelbeRix.Core.Diagnostics;
using PelbeRix.Core.Models;
using PelbeRix.Core.Security;
using PelbeRix.Scan.Core.BrivoVia;
using PelbeRix.Scan.Core.BrivoVia.Engine;

namespace BrivoVia;

/// <summary>
/// Yüklü APK'yı çekip bağımsız BrivoVia DEX motoruyla denetleyen katman.
/// </summary>
internal static partial class DeepScan
{
    public const int MaxPulls = 40;

    public const int MaxPullsAdbOnly = 100;

    /// <summary>256 MB içindeki APK DEX havuzuna alınır.</summary>
    public const long MaxBytes = 256L * 1024 * 1024;

    /// <summary>
    /// Düşük öncelikli uygulamalara harcanabilecek toplam bayt.
    /// </summary>
    public const long LowPriorityBudgetBytes = 400L * 1024 * 1024;

    /// <summary>Bu boyutun üstündeki düşük öncelikli APK büyük sayılır.</summary>
    public const long LowPriorityLargeBytes = 64L * 1024 * 1024;

    /// <summary>70'in altı düşük önceliktir.</summary>
    public const int BudgetedBelowPriority = 70;

    public const string ReportSchema = "report-1";

    public static string CatalogLine()
    {
        // The part before the first '+' is the catalog version, and each further part is counted
        // as an intelligence source. For example, "1.4+a+b" gives "Katalog 1.4 + 2 istihbarat
        // kaynağı".
        var parts = ThreatCatalog.Current.Version.Split('+');
        var extra = ThreatCatalog.Current.Version.Contains('+') ? $" + {parts.Length - 1} istihbarat kaynağı" : "";
        return $"Katalog {parts[0]}{extra}  ·  {ThreatCatalog.Current.Count} kayıt  ·  DEX / YARA";
    }

    /// <summary>
    /// One instance is shared across a scan run. Dispose releases every semaphore and the Abort
    /// source, so it must only run after all gated calls have finished.
    /// </summary>
    public sealed class Gates : IDisposable
    {
        public long LowPriorityBytes;
        public int PullRetries = 8;
        public SemaphoreSlim Adb { get; } = new(2);

        public SemaphoreSlim Analysis { get; } = new(2);

        public SemaphoreSlim Staged { get; } = new(4);

        public SemaphoreSlim Reconnect { get; } = new(1);

        public CancellationTokenSource Abort { get; } = new();

        public void Dispose()
        {
            Adb.Dispose();
            Analysis.Dispose();
            Staged.Dispose();
            Reconnect.Dispose();
            Abort.Dispose();
        }
    }

    internal static TimeSpan ReconnectWait = TimeSpan.FromSeconds(28);

    public static readonly TimeSpan PullTimeout = TimeSpan.FromMinutes(3);

    public static readonly TimeSpan AnalysisTimeout = TimeSpan.FromSeconds(90);

    public static readonly TimeSpan TotalBudget = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Lazy uses its default thread-safe mode, so every InspectCoreAsync call shares one engine,
    /// built on first use.
    /// </summary>
    private static readonly Lazy<BrivoViaEngine> Engine = new(BrivoViaEngine.Create);

    private static async Task<bool> IsPresentAsync(IAdbClient adb, string serial, CancellationToken token)
    {
        try
        {
            var all = await adb.ListDevicesAsync(token).ConfigureAwait(false);
            // A serial counts as present only on an exact ordinal match in the Device state; an
            // offline or unauthorized device counts as absent.
            return all.Any(device => string.Equals(device.Serial, serial, StringComparison.Ordinal) && device.State == AdbState.Device);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Listing errors count as absent, but cancellation still propagates.
            return false;
        }
    }

    internal static async Task<bool> EnsureDeviceAsync(
        IAdbClient adb, string serial, Gates gates, TimeSpan wait, CancellationToken token)
    {
        // Fast path: a device that is already present returns without touching the Reconnect gate.
        if (await IsPresentAsync(adb, serial, token).ConfigureAwait(false)) return true;

        // The single-slot Reconnect gate makes concurrent callers wait their turn, so only one
        // polls for the device at a time.
        await gates.Reconnect.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var until = DateTime.UtcNow + wait;
            while (true)
            {
                // Presence is checked before the deadline test, so one last probe still runs when
                // the wait has run out. With the 28 s default, that is roughly one probe per
                // second.
                if (await IsPresentAsync(adb, serial, token).ConfigureAwait(false))
                {
                    // After the device reappears, the method waits 1.5 s before it reports
                    // success.
                    await Task.Delay(1500, token).ConfigureAwait(false);
                    return true;
                }

                if (DateTime.UtcNow >= until) return false;
                await Task.Delay(1000, token).ConfigureAwait(false);
            }
        }
        finally
        {
            gates.Reconnect.Release();
        }
    }

    private static async Task<T> InGateAsync<T>(SemaphoreSlim gate, Func<Task<T>> work, CancellationToken token)
    {
        // If WaitAsync is cancelled, the slot was never taken and Release is not reached. Once the
        // slot is held, it is released even when the work throws.
        await gate.WaitAsync(token).ConfigureAwait(false);
        try { return await work().ConfigureAwait(false); }
        finally { gate.Release(); }
    }

        public static async Task<(SecurityVerdict Verdict, bool Analyzed, string Sha256, ApkTiming? Timing)>
        AnalyzeRemoteAsync(
            IAdbClient adb, string serial, string packageName, string remotePath,
            SecurityVerdict current, string folder, string certificate,
            ApkAnalysisCache cache, Gates gates, CancellationToken token,
            string? knownSha256 = null,
            Func<SecurityVerdict, CorrelationReport, SecurityVerdict>? identity = null)
    {
        // After an abort, a caller whose own token is cancelled still gets
        // OperationCanceledException. Any other caller gets the unavailable result straight away.
        if (gates.Abort.IsCancellationRequested)
        {
            token.ThrowIfCancellationRequested();
            return Unavailable();
        }

        // The core receives both the linked token and the caller's own token, so it can tell an
        // abort apart from a caller cancellation.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, gates.Abort.Token);
        try
        {
            return await AnalyzeRemoteCoreAsync(adb, serial, packageName, remotePath, current, folder, certificate, cache, gates, linked.Token, token, knownSha256, identity).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (gates.Abort.IsCancellationRequested && !token.IsCancellationRequested)
        {
            return Unavailable();
        }

        (SecurityVerdict, bool, string, ApkTiming?) Unavailable() =>
            (WithGap(current, AnalysisGapCode.PullFailed, "Telefon bağlantısı kesildi ve beklenen sürede dönmedi; APK alınamadı, içeriği taranmadı."), false, "", new ApkTiming(packageName, 0, TimeSpan.Zero, TimeSpan.Zero, false, false, false, false, false));
    }

    public static string Layers(SecurityVerdict verdict, bool deep)
    {
        var layers = new List<string> { "Katalog" };
        if (deep)
        {
            layers.Add("DEX");
            layers.Add("YARA");
        }

        // The title match ignores case. For example, deep = true plus a signal titled "Gizli DEX
        // yükleyici" gives "Katalog · DEX · YARA · Dropper".
        if (verdict.Signals.Any(signal =>
                signal.Title.Contains("Gömülü", StringComparison.OrdinalIgnoreCase) ||
                signal.Title.Contains("Gizli DEX", StringComparison.OrdinalIgnoreCase)))
        {
            layers.Add("Dropper");
        }

        return string.Join(" · ", layers);
    }

    /// <summary>
    /// A verdict without a Decision is first converted with Decision.FromLegacy, and the gap is
    /// then recorded on that decision.
    /// </summary>
    public static SecurityVerdict WithGap(SecurityVerdict current, AnalysisGapCode code, string detail) =>
        (current.Decision ?? Decision.FromLegacy(current)).WithApkAnalysisFailure(code, detail).ToVerdict();

    public static SecurityVerdict Merge(SecurityVerdict current, CorrelationReport report)
    {
        var staticSignals = Translate(report);

        // A strong category needs three things: report.Detection, one of the four named
        // categories, and supporting signal ids checked by StaticSignalLabels.
        var hasStrongCategory = report.Detection && HasStrongCategory(report);
        // With no describable signal and no strong category, the verdict comes back unchanged.
        if (staticSignals.Count == 0 && !hasStrongCategory) return current;

        var evidence = StaticFindings.ToEvidence(staticSignals, hasStrongCategory,
            TitleOf(report), report.Summary, report.Category);

        var decision = current.Decision ?? Decision.FromLegacy(current);
        // Correlated adware evidence is added only when the decision's trust basis is neither
        // system image nor platform-signed, and the report has the correlated_adware_profile
        // signal.
        if (decision.Context.Trust is not (TrustBasis.SystemImage or TrustBasis.PlatformSigned) &&
            report.Signals.Any(static signal => string.Equals(signal.Id, "correlated_adware_profile", StringComparison.Ordinal)))
        {
            evidence.Add(new Evidence("SV-AD-CORRELATED", "2026.10.r10.7", EvidenceKind.BehaviorAssertion, EvidenceStrength.WeakCorroborated,
                "BrivoViaEngine", "Korelasyonlu reklam davranışı", report.Summary, 0, ThreatCategory.Adware));
        }
        var merged = decision.Combine(evidence);
        return merged.ToVerdict();
    }

    private static bool HasStrongCategory(CorrelationReport report) =>
        report.Category is "spyware_candidate" or "adware_candidate" or "dropper" or "suspicious_behavior" &&
        StaticSignalLabels.HasStrongCategoryEvidence(report.Signals.Select(signal => signal.Id));

    public static SecurityVerdict MergeRuntime(SecurityVerdict current, CorrelationReport report)
    {
        var decision = current.Decision ?? Decision.FromLegacy(current);
        // Each runtime signal becomes a RuntimeBehaviorEvidence from its id and detail, and
        // RuntimeEvidencePolicy decides how they change the decision.
        var observations = report.Signals.Select(signal => new RuntimeBehaviorEvidence(signal.Id, signal.Detail));
        return RuntimeEvidencePolicy.Merge(decision, observations).ToVerdict();
    }

    /// <summary>
    /// Telefondan çekilmiş yerel bir APK dosyasını denetler.
    /// </summary>
    public static async Task<SecurityVerdict> InspectAsync(string apkPath, string packageName, SecurityVerdict current, CancellationToken token)
        => (await InspectCoreAsync(apkPath, packageName, current, token).ConfigureAwait(false)).Item1;

    private static async Task<(SecurityVerdict Verdict, string Sha256, CorrelationReport? CorrelationReport)> InspectCoreAsync(
        string apkPath, string packageName, SecurityVerdict current, CancellationToken token,
        Func<SecurityVerdict, CorrelationReport, SecurityVerdict>? identity = null)
    {
        long length;
        // Only IOException is caught here, which includes a missing file.
        try { length = new FileInfo(apkPath).Length; }
        catch (Exception exception) when (exception is IOException)
        {
            return (WithGap(current, AnalysisGapCode.PullFailed, "APK dosyası okunamadı: " + exception.Message), "", null);
        }

        // Files of 64 bytes or less are rejected as unsupported before the engine runs.
        if (length <= 64)
            return (WithGap(current, AnalysisGapCode.UnsupportedFormat, "APK dosyası boş veya çok küçük."), "", null);

        if (length > MaxBytes)
            return (WithGap(current, AnalysisGapCode.BundleOrObbOutOfScope, $"APK {MaxBytes / 1048576} MB sınırından büyük; içeriği taranmadı."), "", null);

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            // There are two limits. The linked source cancels the engine at 90 s, and WaitAsync
            // stops waiting at 100 s even if the engine ignores its token, throwing
            // TimeoutException.
            cts.CancelAfter(AnalysisTimeout);
            var report = await Engine.Value.AnalyzeFileAsync(apkPath, packageName, null, PelbeRix.Scan.Core.BrivoVia.AnalysisOptions.Offline, null, cts.Token)
                .WaitAsync(AnalysisTimeout + TimeSpan.FromSeconds(10), token).ConfigureAwait(false);
            var (next, sha) = ApplyReport(current, packageName, report, identity);
            return (next, sha, report);
        }
        catch (Exception exception) when (exception is OperationCanceledException or TimeoutException)
        {
            return (WithGap(current, AnalysisGapCode.Timeout, "APK analizi zaman aşımına uğradı veya iptal edildi."), "", null);
        }
        catch (Exception exception)
        {
            // Any other engine failure is mapped to a gap code and detail by ApkAnalysisGaps.
            var gap = ApkAnalysisGaps.FromException(exception);
            return (WithGap(current, gap.Code, gap.Detail), "", null);
        }
    }

    private static (SecurityVerdict Verdict, string Sha256) ApplyReport(
        SecurityVerdict current,
        string packageName,
        CorrelationReport report,
        Func<SecurityVerdict, CorrelationReport, SecurityVerdict>? identity = null)
    {
        // The identity hook runs first, so Merge sees the verdict it returns.
        if (identity is not null)
        {
            current = identity(current, report);
        }

        var next = Merge(current, report);
        var decision = (next.Decision ?? Decision.FromLegacy(next)).WithApkAnalysis();
        // The PC-side report is marked only when the engine reported no analysis limits and the
        // first digest is non-empty. The flag passed records whether a certificate SHA-256 exists.
        if (report.AnalysisLimits.Count == 0 &&
            ApkDigest.First(report.Sha256).Length > 0)
        {
            decision = decision.WithPcSideReport(!string.IsNullOrEmpty(report.CertificateSha256));
        }
        decision = CatalogRematch.Apply(decision, packageName, ApkDigest.First(report.Sha256),
            report.CertificateSha256, report.CertificateSha1);
        // Limits are applied last, on top of the rematched decision. The returned hash is the same
        // first digest used for the rematch.
        return (ApkAnalysisGaps.ApplyLimits(decision, report.AnalysisLimits).ToVerdict(), ApkDigest.First(report.Sha256));
    }

    internal static List<StaticSignal> Translate(CorrelationReport report)
    {
        var signals = new List<StaticSignal>();
        foreach (var signal in report.Signals)
        {
            // Signals that StaticSignalLabels cannot describe (it returns null) are dropped, and
            // the rest keep the report's order.
            var described = StaticSignalLabels.Describe(signal.Id, signal.Family, signal.Detail);
            if (described is not null) signals.Add(described);
        }
        return signals;
    }

    /// <summary>
    /// Any category outside the four known ones falls back to the generic in-APK detection title.
    /// </summary>
    private static string TitleOf(CorrelationReport report) => report.Category switch
    {
        "spyware_candidate" => "Casus yazılım adayı",
        "adware_candidate" => "Reklam yazılımı",
        "dropper" => "Gizli paket taşıyor",
        "suspicious_behavior" => "Şüpheli davranış",
        _ => "APK içi tespit",
    };
}
