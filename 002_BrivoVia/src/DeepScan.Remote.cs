using System.Diagnostics;
using System.IO;
using PelbeRix.Core.Abstractions;
using PelbeRix.Core.Diagnostics;
using PelbeRix.Core.Security;
using PelbeRix.Scan.Core.BrivoVia;

namespace BrivoVia;

internal static partial class DeepScan
{
    private static async Task<(SecurityVerdict Verdict, bool Analyzed, string Sha256, ApkTiming? Timing)> AnalyzeRemoteCoreAsync(
        IAdbClient adb, string serial, string packageName, string remotePath,
        SecurityVerdict current, string folder, string certificate,
        ApkAnalysisCache? cache, Gates gates, CancellationToken token, CancellationToken callerToken,
        string? knownSha256, Func<SecurityVerdict, CorrelationReport, SecurityVerdict>? identity)
    {
        if (!await EnsureDeviceAsync(adb, serial, gates, ReconnectWait, token).ConfigureAwait(false)) throw Lost();

        var size = await adb.ReadRemoteSizeAsync(serial, remotePath, token).ConfigureAwait(false) ?? 0;
        var sha256 = ApkDigest.First(knownSha256);
        if (sha256.Length == 0) sha256 = await adb.ReadRemoteSha256Async(serial, remotePath, token).ConfigureAwait(false) ?? "";

        // The same APK (same digest) analysed before is not pulled again: its stored report is
        // applied to the row's current verdict as a fresh analysis would be.
        if (sha256.Length > 0 && cache?.TryGet<CorrelationReport>(sha256) is { } cached)
        {
            var (verdict, digest) = ApplyReport(current, packageName, cached, identity);
            return (verdict, true, digest.Length > 0 ? digest : sha256, Timing(size, TimeSpan.Zero, TimeSpan.Zero, fromCache: true));
        }

        // A catalogue entry for this very APK (its digest or signing certificate) decides it
        // without a pull.
        if (ThreatCatalog.Current.FindMatch(packageName, null, certificate, sha256) is { Basis: > ThreatMatchBasis.ApkPath })
            return (CatalogRematch.Apply(current.Decision ?? Decision.FromLegacy(current), packageName, sha256, certificate, null).ToVerdict(),
                true, sha256, Timing(size, TimeSpan.Zero, TimeSpan.Zero, catalogHit: true));

        if (size > MaxBytes)
            return (WithGap(current, AnalysisGapCode.ApkTooLargeToScan, $"APK {MaxBytes / 1048576} MB sınırından büyük; içeriği taranmadı."),
                false, sha256, Timing(size, TimeSpan.Zero, TimeSpan.Zero, skipped: true));

        // Clean rows are the low-priority ones: their bytes count against the scan's budget, and a
        // large one that would overrun it is not pulled.
        if (PriorityOf(current) < BudgetedBelowPriority &&
            Interlocked.Add(ref gates.LowPriorityBytes, size) > LowPriorityBudgetBytes && size > LowPriorityLargeBytes)
        {
            Interlocked.Add(ref gates.LowPriorityBytes, -size);
            var skipped = (current.Decision ?? Decision.FromLegacy(current)).WithApkNotAnalyzed(
                $"Düşük öncelikli büyük APK ({size / 1048576} MB) tarama bütçesini aşacağı için çekilmedi.", risky: false).ToVerdict();
            return (skipped, false, sha256, Timing(size, TimeSpan.Zero, TimeSpan.Zero, skipped: true));
        }

        // The pulled file waits on disk under the Staged gate until its analysis is done and it is
        // removed.
        await gates.Staged.WaitAsync(token).ConfigureAwait(false);
        var local = Path.Combine(folder, $"{packageName}-{Guid.NewGuid():N}.apk");
        try
        {
            var clock = Stopwatch.StartNew();
            bool pulled;
            while (!(pulled = await InGateAsync(gates.Adb, () => PullAsync(adb, serial, remotePath, local, token), token).ConfigureAwait(false)))
            {
                // A failed pull is retried while the scan's shared retry count lasts, once the
                // device is back.
                if (Interlocked.Decrement(ref gates.PullRetries) < 0) break;
                if (!await EnsureDeviceAsync(adb, serial, gates, ReconnectWait, token).ConfigureAwait(false)) throw Lost();
            }
            var pull = clock.Elapsed;
            if (!pulled)
                return (WithGap(current, AnalysisGapCode.PullFailed, "APK telefondan alınamadı; içeriği taranmadı."),
                    false, sha256, Timing(size, pull, TimeSpan.Zero));

            clock.Restart();
            var (verdict, digest, report) = await InGateAsync(gates.Analysis,
                () => InspectCoreAsync(local, packageName, current, token, identity), token).ConfigureAwait(false);
            // An analysis cut short by a cancel or an abort is no result of its own.
            token.ThrowIfCancellationRequested();
            if (report is not null && digest.Length > 0) cache?.Put(digest, report);
            return (verdict, report is not null, digest.Length > 0 ? digest : sha256,
                Timing(size, pull, clock.Elapsed, pulled: true, analyzed: report is not null));
        }
        finally
        {
            File.Delete(local);
            gates.Staged.Release();
        }

        // The device did not come back in time: the shared abort stops every pending analysis of
        // this scan, unless the caller itself cancelled.
        OperationCanceledException Lost()
        {
            callerToken.ThrowIfCancellationRequested();
            gates.Abort.Cancel();
            return new OperationCanceledException(gates.Abort.Token);
        }

        ApkTiming Timing(long bytes, TimeSpan pull, TimeSpan analysis, bool pulled = false, bool fromCache = false,
            bool catalogHit = false, bool skipped = false, bool analyzed = false) =>
            new(packageName, bytes, pull, analysis, pulled, fromCache, catalogHit, skipped, analyzed);
    }

    private static async Task<bool> PullAsync(IAdbClient adb, string serial, string remotePath, string local, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(PullTimeout);
        try { return await adb.PullFileAsync(serial, remotePath, local, timeout.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return false;
        }
    }

    private static int PriorityOf(SecurityVerdict verdict) => verdict.Level == ScanLevel.Clean ? 50 : 100;
}
