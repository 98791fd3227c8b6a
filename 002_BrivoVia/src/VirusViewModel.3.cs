using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PelbeRix.Core.Models;
using PelbeRix.Core.Security;
using PelbeRix.Scan.Core;
using PelbeRix.Scan.Core.BrivoVia;
using PelbeRix.Scan.Core.BrivoVia.Engine;
using PelbeRix.Core.Abstractions;
using PelbeRix.Infrastructure.Adb;
using BrivoVia.Licensing.Client;
using BrivoVia.Licensing.Domain;

namespace BrivoVia;

public partial class VirusViewModel : ObservableObject
{
    private async Task ReadHelperTimingAsync(string serial)
    {
        try
        {
            var text = await _adb.ReadScanFileAsync(serial, "files/scan/timing.json", CancellationToken.None);
            if (string.IsNullOrWhiteSpace(text)) return;
            // Missing or non-integer fields read as 0, so a partial timing file still produces a
            // line.
            using var doc = System.Text.Json.JsonDocument.Parse(text.Trim());
            var root = doc.RootElement;
            int L(string name) => root.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) ? n : 0;
            // 1048576 bytes make 1 MB; for example, hashedBytes of 52428800 is shown as 50 MB.
            _helperTimingText = $"Yardımcı (telefon içi): {L("packages")} paket · toplam {L("totalMs") / 1000.0:0.0} sn · özet {L("hashMs") / 1000.0:0.0} sn ({L("hashedBytes") / 1048576.0:0} MB, {L("hashedCount")} APK) · inceleme {L("inspectMs") / 1000.0:0.0} sn · simge {L("iconMs") / 1000.0:0.0} sn";
        }
        catch
        {
            // Zamanlama bir teşhis bilgisidir; okunamaması taramayı etkilemez.
        }
    }

    private Task<IReadOnlyList<CorrelationReport>>? StartRuntimeObservation(string serial)
    {
        var adbPath = AdbClient.FindAdb();
        if (string.IsNullOrWhiteSpace(adbPath))
        {
            Write("Runtime", "Canlı davranış gözlemi yapılamadı: ADB bileşeni bulunamadı.", "warn", monitor: false);
            return null;
        }
        _runtimeCts?.Cancel();
        // Live observation stops itself after 5 minutes; starting a new observation cancels the
        // previous one.
        var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        _runtimeCts = cts;
        Write("Runtime", "Canlı davranış gözlemi başlatıldı.");
        // Passing a null engine means this scanner is used only for observation and not for APK
        // analysis.
        var scanner = new DeviceScanner(new AdbClient(), (BrivoViaEngine?)null);
        return Task.Run(() => scanner.ObserveAsync(
            adbPath, serial, new Progress<string>(message => Write("Runtime", message)), cts.Token,
            new PhoneWatch(TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(4))));
    }

    // Kullanım dökümü tarama bitiminde yeniden okunur; yalnızca tarama sırasında yeni olay oluşmuş
    // uygulamaların kararı güncellenir.
    private async Task MergeLateUsageAsync(string serial, int epoch)
    {
        // Skips the work when a newer scan has started or when no usage events were available at
        // scan start, because there is no baseline to compare against.
        if (epoch != _epoch || _usageCoverage is not { HasEvents: true }) return;
        try
        {
            var current = AdEvidence.Read(await _adb.ReadDumpAsync(serial, "usagestats", CancellationToken.None));
            var updated = 0;
            var late = 0;
            foreach (var row in Rows.ToList())
            {
                if (row.Facts is null || row.Decision is null || row.Trust is null) continue;
                _adsAtStart.TryGetValue(row.PackageName, out var before);
                current.TryGetValue(row.PackageName, out var after);
                if (!LateUsageMerge.HasNewEvents(before, after)) continue;
                late++;
                var merged = LateUsageMerge.WithShows(row.Facts, after);
                var decision = SecurityEngine.Evaluate(merged, row.Trust).Decision;
                if (decision is null) continue;
                var final = LateUsageMerge.Apply(row.Decision, decision);
                row.Facts = merged;
                // Facts are updated even when the decision does not change, but the UI and the
                // updated counter only change when Apply returns a new decision object.
                if (ReferenceEquals(final, row.Decision)) continue;
                updated++;
                var verdict = final.ToVerdict();
                OnUi(() => row.Apply(verdict));
            }
            Write("Analiz", late == 0
                ? "Tarama sırasında yeni reklam/açılır pencere olayı oluşmadı (kullanım dökümü sonda yeniden okundu)."
                : $"Tarama sırasında {late} uygulamada yeni reklam/açılır pencere olayı kaydedildi; {updated} uygulamanın kararı güncellendi.",
                late == 0 ? "text" : "warn", monitor: late == 0);
        }
        catch (Exception ex)
        {
            // Ad geçmişi okunamadıysa tarama sırasındaki olaylar hiç değerlendirilmedi: bunu
            // net söyle (sessiz "0 olay" denmez).
            Write("Analiz", "Tarama sonunda kullanım dökümü yeniden okunamadı; tarama sırasındaki olaylar değerlendirilemedi.",
                "warn", monitor: false);
            Write("Analiz", "Geç olay okuması hatası: " + ex.Message, "warn");
        }
    }

    /// <summary>
    /// ADB-only mode allows 100 deep scans instead of 40.
    /// </summary>
    private int DeepScanQuota() => _adbOnlyMode ? 100 : 40;

    private async Task InspectDeepAsync(string serial, int epoch)
    {
        if (!ScanLicensed()) return;
        var plan = DeepScanPlanner.Plan(
            Rows.Select(row => new DeepScanCandidate(row.PackageName, row.ApkPath, row.Decision)).ToList(),
            DeepScanQuota(), 50);
        var byPackage = new Dictionary<string, AppRow>(StringComparer.Ordinal);
        // TryAdd keeps the first row for a duplicate package name, so building the lookup does not
        // throw; the plan's lookups below then resolve to that row.
        foreach (var row in Rows) byPackage.TryAdd(row.PackageName, row); // yinelenen pakette kilitlenme
        var picked = plan.Selected.Select(candidate => byPackage[candidate.PackageName]).ToList();
        // Rows that have no trust basis, are not allowed to be removed, and cannot be deep scanned
        // (unverified APK path or package name) get a risky "not analysed" verdict and are
        // unselected, so they are not shown as clean.
        var notEligible = Rows.Where(row =>
            row.Decision is { Context.Trust: TrustBasis.None }
            && !RemovalPolicy.IsRemovalAllowed(row.Decision)
            && !DeepScanPlanner.IsEligible(new DeepScanCandidate(row.PackageName, row.ApkPath, row.Decision))).ToList();
        foreach (var row in notEligible)
        {
            var verdict = row.Decision!.WithApkNotAnalyzed(
                "APK yolu veya paket adı doğrulanamadığı için içeriği taranmadı.", risky: true).ToVerdict();
            OnUi(() => { row.Apply(verdict); row.Selected = false; });
        }
        foreach (var skip in plan.Skipped)
        {
            if (!byPackage.TryGetValue(skip.Candidate.PackageName, out var skippedRow)) continue;
            var verdict = skip.Candidate.Decision.WithApkNotAnalyzed(skip.Detail, risky: skip.Risky).ToVerdict();
            OnUi(() => { skippedRow.Apply(verdict); skippedRow.Selected = false; });
        }
        foreach (var candidate in plan.NotNeededList)
        {
            if (!byPackage.TryGetValue(candidate.PackageName, out var quickRow)) continue;
            OnUi(() => quickRow.Layers = "Katalog · Hızlı kontrol (APK içeriği taranmadı)");
        }
        Write("Analiz",
            $"Hızlı tarama: {plan.NotNeededList.Count} uygulamada APK içi analiz gerekmedi (risk kanıtı yok/güvenilir kimlik); {plan.Selected.Count} uygulama derin analize alındı.");
        _fastScanText = $"{plan.NotNeededList.Count} uygulama yalnızca hızlı kontrol · {plan.Selected.Count} uygulama derin analiz";
        if (plan.Skipped.Count > 0 || notEligible.Count > 0)
        {
            Write("Analiz",
                $"{plan.Skipped.Count + notEligible.Count} uygulamanın içi taranamadı (kota/yol); analiz boşluğu olarak işaretlendi.",
                "warn");
        }
        if (picked.Count == 0) return;
        ProgressText = "APK içi tarama";
        Write("Analiz", $"Uygulama güvenlik analizi başlatıldı ({picked.Count} uygulama).");
        var folder = Path.Combine(Path.GetTempPath(), "BrivoVia", "apk");
        Directory.CreateDirectory(folder);
        using var gates = new DeepScan.Gates();
        var cache = Prefs.Get().UseAnalysisCache
            ? new ApkAnalysisCache(Path.Combine(Path.GetDirectoryName(_iconDir) ?? Path.GetTempPath(), "apk-analysis"))
            : null;
        _scanAbort = new CancellationTokenSource();
        // The linked source ends all pulls when the user aborts or when DeepScan.TotalBudget runs
        // out, whichever comes first.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(_scanAbort.Token);
        budget.CancelAfter(DeepScan.TotalBudget);
        var done = 0;
        var timings = new System.Collections.Concurrent.ConcurrentBag<PelbeRix.Core.Diagnostics.ApkTiming>();
        var wall = System.Diagnostics.Stopwatch.StartNew();
        var originals = new System.Collections.Concurrent.ConcurrentDictionary<AppRow, PelbeRix.Core.Security.SecurityVerdict>();
        var failedPulls = new System.Collections.Concurrent.ConcurrentBag<AppRow>();
        _deepTotal = picked.Count; _deepDone = 0;
        await Task.WhenAll(picked.Select(async row =>
        {
            if (epoch != _epoch || budget.IsCancellationRequested) return;
            // The counter is only incremented when the status text is built, so the "done" number
            // is taken from the progress callback.
            try { await PullAndJudgeAsync(serial, row, folder, gates, (run, total) => Status = $"{run} APK çekiliyor ve inceleniyor — {added()}/{total} tamam", budget.Token, cache, timings); }
            catch (OperationCanceledException)
            {
                // An OperationCanceledException with the epoch unchanged counts as a timeout; the
                // message says "stopped" only when a newer scan has replaced this one and the
                // budget has not expired.
                var timedOut = epoch == _epoch || budget.IsCancellationRequested;
                var verdict = BlockVerdict.NotAnalyzed(timedOut ? "APK analiz süresi doldu." : "Analiz durduruldu.").ToVerdict();
                originals.TryAdd(row, verdict);
                failedPulls.Add(row);
                // A stale scan, where the epoch has changed, still records the failure but never
                // touches the rows of the newer scan.
                if (epoch == _epoch) OnUi(() => { row.Apply(verdict); row.Selected = false; });
            }
            catch (Exception ex)
            {
                // The device serial is removed from the error text before it is shown.
                var detail = $"Uygulama içi analiz yapılamadı: {ex.Message}".Replace(serial, "[cihaz]");
                var verdict = BlockVerdict.NotAnalyzed(detail).ToVerdict();
                originals.TryAdd(row, verdict);
                failedPulls.Add(row);
                if (epoch == _epoch) OnUi(() => { row.Apply(verdict); row.Selected = false; });
            }
            finally
            {
                // A per-app "analysed" line is only written while the scan is current and within
                // budget, so progress is not counted after an abort.
                if (epoch == _epoch && !budget.IsCancellationRequested)
                    Write("Analiz", $"{row.PackageName} analiz edildi.", monitor: false, countProgress: true);
            }
            int added() => Interlocked.Increment(ref done);
        }));
        // Failed pulls are retried once, one after another, and only if this scan is still current
        // and the budget is left.
        if (failedPulls.Count > 0 && epoch == _epoch && !budget.IsCancellationRequested)
        {
            Write("Analiz", $"{failedPulls.Count} APK ilk denemede alınamadı; bir kez yeniden deneniyor.");
            // Aynı DeepScan.Gates kapılarından geçerek, sıralı ve yalnızca o satıra özel BİR kez.
            foreach (var row in failedPulls.Distinct())
            {
                if (epoch != _epoch || budget.IsCancellationRequested) break;
                await TryRetryPullAsync(serial, row, folder, gates, originals, budget.Token, cache, timings);
            }
        }
        _deepTimingText = PelbeRix.Core.Diagnostics.ApkTimingSummary.Format(timings.ToList(), wall.Elapsed, 3);
        Write("Analiz", _deepTimingText, "muted");
        if (_adbOnlyMode)
        {
            var coverage = timings.ToList();
            // A pulled APK counts as analysed even without cache or catalog evidence, so the
            // "pulled this scan" figure is this count minus the cache and catalog hits.
            var presumedCleanCoverage = coverage.Count(item => item.Pulled || item.FromCache || item.CatalogHit);
            var actualCoverage = coverage.Count(item => item.FromCache || item.CatalogHit);
            // Rows neither pulled, reused nor skipped are reported as not analysed, and the
            // message says they are not treated as clean.
            Write("Analiz", $"Yalnızca ADB kapsamı: {picked.Count} uygulama seçildi · {presumedCleanCoverage} APK analizi tamamlandı ({presumedCleanCoverage - actualCoverage} bu taramada APK çekilerek, {actualCoverage} aynı APK özetiyle önceki analizden) · {coverage.Count(item => item.Skipped)} atlandı · {picked.Count - presumedCleanCoverage - coverage.Count(item => item.Skipped)} analiz edilemedi (bunlar temiz sayılmaz).", "muted");
        }
    }

    [RelayCommand]
    private async Task BlockSitesAsync()
    {
        var serial = _adbSerial;
        var spam = _device.ActiveSpam;
        // The serial is captured once and checked against the rows so that blocking never applies
        // to a different device that has been connected in the meantime.
        if (DeviceGone(serial) || spam.Count == 0 || IsBusy || RowsFromOtherDevice(serial)) return;
        // The confirmation lists at most 4 hosts; for example, 6 sites show 4 hosts followed by
        // "…".
        var hosts = string.Join(", ", spam.Select(site => DeviceAudit.Host(site.Origin)).Take(4))
                    + (spam.Count > 4 ? " …" : "");
        if (!await AskAsync("Reklam sitelerini engelle", $"{hosts} bildirim gönderemeyecek.")) return;
        IsBusy = true;
        try
        {
            foreach (var site in spam) await BlockOneSiteAsync(serial, site);
            await RefreshDeviceAsync(serial, false);
            Recount();
        }
        catch (Exception ex) { Write("Usb", ex.Message, "bad", monitor: false); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task BlockSiteAsync(PushSite site)
    {
        var serial = _adbSerial;
        if (DeviceGone(serial) || site == null || !site.CanBlock
            || IsBusy || RowsFromOtherDevice(serial)) return;
        var host = DeviceAudit.Host(site.Origin);
        if (!await AskAsync("Bu siteyi engelle", $"{host} bildirim gönderemeyecek.")) return;
        IsBusy = true;
        try
        {
            await BlockOneSiteAsync(serial, site);
            await RefreshDeviceAsync(serial, false);
            Recount();
        }
        catch (Exception ex) { Write("Usb", ex.Message, "bad", monitor: false); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void ToggleCheck(CheckRow? row)
    {
        if (row == null) return;
        var wasOpen = row.Open;
        // Only one check row is open at a time; clicking the open row closes it.
        foreach (var open in DeviceChecks) open.Open = false;
        row.Open = !wasOpen;
    }

    [RelayCommand]
    private async Task FixCheckAsync(object? item)
    {
        // Accepts either a bare DeviceCheck or a CheckRow coming from the list binding.
        var check = (item as DeviceCheck) ?? (item as CheckRow)?.Check;
        var serial = _adbSerial;
        if (DeviceGone(serial) || check == null || !check.CanFix
            || IsBusy || RowsFromOtherDevice(serial) || !FixLicensed()) return;
        if (!await AskAsync(check.Title + " düzeltilecek", check.Advice)) return;
        IsBusy = true;
        try
        {
            var failed = 0;
            foreach (var action in check.Fix)
            {
                // Every fix action is run even after one fails; any failure reports the whole
                // check as not fixed.
                if (!await _adb.RunAllowedFixAsync(serial!, action, CancellationToken.None)) failed++;
            }
            Write("Sonuç", check.Title + (failed == 0 ? " düzeltildi." : " düzeltilemedi."),
                failed == 0 ? "ok" : "bad", monitor: false);
            await RefreshDeviceAsync(serial, false);
            Recount();
        }
        catch (Exception ex) { Write("Usb", ex.Message, "bad", monitor: false); }
        finally { IsBusy = false; }
    }

    private async Task BlockOneSiteAsync(string serial, PushSite site)
    {
        if (!FixLicensed()) return;
        var host = DeviceAudit.Host(site.Origin);
        var ok = site.CanBlock && await _adb.BlockNotificationChannelAsync(serial, site.Browser, site.ChannelId, CancellationToken.None);
        Write("Sonuç", ok ? host + " engellendi." : host + " engellenemedi.", ok ? "ok" : "bad", monitor: false);
    }

    [RelayCommand]
    private async Task DeleteApksAsync()
    {
        var serial = _adbSerial;
        var files = _device.ApkFiles;
        // "Uygulama kaldırmayı açar": kaldırma kapalıyken APK silinmez.
        if (DeviceGone(serial) || files.Count == 0 || IsBusy || RowsFromOtherDevice(serial)
            || !RemoveLicensed()) return;
        if (!await AskAsync("APK dosyalarını sil", $"{files.Count} kurulum dosyası silinecek.")) return;
        IsBusy = true;
        try
        {
            var deleted = await _adb.DeleteApkFilesAsync(serial, files, CancellationToken.None);
            foreach (var file in files)
            {
                // Each file is reported on its own by exact path match against the list of files
                // actually deleted.
                var ok = deleted.Contains(file, StringComparer.Ordinal);
                Write("Sonuç", ok ? Path.GetFileName(file) + " silindi." : Path.GetFileName(file) + " silinemedi.",
                    ok ? "ok" : "bad", monitor: false);
            }
            await RefreshDeviceAsync(serial, false);
            Recount();
        }
        catch (Exception ex) { Write("Usb", ex.Message, "bad", monitor: false); }
        finally { IsBusy = false; }
    }

    private async Task RefreshDeviceAsync(string serial, bool log)
    {
        try
        {
            var security = await _adb.ReadSecurityStateAsync(serial, CancellationToken.None);
            var notificationChannels = await _adb.ReadDumpAsync(serial, "notification", CancellationToken.None);
            _device = DeviceAudit.Parse(security, notificationChannels, Trusted, DateTime.Today);
        }
        catch (Exception) { _device = DeviceReport.Empty; }
        OnUi(() =>
        {
            DeviceChecks.Clear();
            // Temiz olan sessiz tutulur; en önemli bulgular üstte (stabil: sıra aynı öncelikteyse
            // denetim sırası korunur).
            foreach (var check in _device.Checks
                .Where(check => check.State != CheckState.Clean)
                .OrderBy(check => check.State == CheckState.Blocked ? 0 : 1))
                DeviceChecks.Add(new CheckRow(check));
            Sites.Clear();
            // Engellenen tarayıcılardaki siteler etkin gösterilmez.
            foreach (var site in _device.Sites.Where(site => site.Spam || site.Active))
                Sites.Add(site with { Active = site.Active && !_device.BlockedBrowsers.Contains(site.Browser) });
        });
        OnPropertyChanged(nameof(ShowSiteAction));
        OnPropertyChanged(nameof(ShowApkAction));
        OnPropertyChanged(nameof(HasSites));
        NotifyDevice();
    }

    private static string BrowserName(string package) => package switch
    {
        "com.android.chrome" or "com.chrome.beta" => "Chrome",
        "com.sec.android.app.sbrowser" => "Samsung Internet",
        "com.microsoft.emmx" => "Edge",
        "com.opera.browser" or "com.opera.mini.native" => "Opera",
        "com.brave.browser" => "Brave",
        "com.yandex.browser" => "Yandex",
        _ => package
    };

    public void StopPhoneOverlay()
    {
        // Any pending question resolves to "no" so that code waiting on it does not hang after the
        // cable is unplugged.
        _ask?.TrySetResult(false);   // kablo kopunca bekleyen soru olduğu gibi kalmasın
        _overlayBeat.Stop();
        var serial = _overlaySerial ?? _adbSerial;
        _overlaySerial = null;
        if (serial == null) return;
        var adb = _adb;
        // Bağlantı kesildi mesajını kısa süre görünür tut, sonra kapat.
        new Thread(() =>
        {
            try
            {
                adb.ShowPhoneStatusAsync(serial, "lost", "Bilgisayar bağlantısı kesildi", 3, 3, CancellationToken.None).Wait(2000);
                Thread.Sleep(3200);
                adb.ShowPhoneStatusAsync(serial, "close", "", -1, -1, CancellationToken.None).Wait(2000);
            }
            catch (Exception) { /* acil çıkış önceliği */ }
        }) { IsBackground = false, Name = "PhoneOverlayClose" }.Start();
    }

    private void PulseOverlay()
    {
        var serial = _overlaySerial ?? _adbSerial;
        if (serial == null) { _overlayBeat.Stop(); return; }
        _ = PhoneStatusAsync(serial, "pulse", "", -1, -1);
    }

    private async Task CloseHelperLaterAsync(string serial, int epoch)
    {
        try { await Task.Delay(HelperCloseDelay); } catch (TaskCanceledException) { return; }
        // Closing is skipped if a newer scan started, work or a prompt is active, or the overlay
        // now belongs to another device.
        if (epoch != _epoch || IsBusy || HasPrompt || _overlaySerial != serial) return;
        await PhoneStatusAsync(serial, "close", "", -1, -1);
    }

    private async Task<bool> WaitForPhoneAsync(string serial, TimeSpan wait)
    {
        var until = DateTime.UtcNow + wait;
        while (true)
        {
            if (await IsPhonePresentAsync(serial)) return true;
            // The phone is checked at least once even when the wait is zero, then polled every
            // second until the deadline.
            if (DateTime.UtcNow >= until) return false;
            await Task.Delay(1000);
        }
    }

    private async Task<bool> IsPhonePresentAsync(string serial)
    {
        try
        {
            // Only the exact serial in the "device" state counts; unauthorized or offline entries,
            // and any listing error, count as absent.
            return (await _adb.ListDevicesAsync(CancellationToken.None))
                .Any(device => string.Equals(device.Serial, serial, StringComparison.Ordinal)
                               && device.State == AdbState.Device);
        }
        catch (Exception) { return false; }
    }

    // En çok 1,5 sn'de bir ve aynı anda tek istek.
    private void PhoneProgress(string serial, string detail, int current, int total)
    {
        var now = Environment.TickCount64;
        // Throttle: returns unless at least 1500 ms have passed since the last accepted update, so
        // the phone gets a progress message at most every 1.5 seconds.
        if (now - Interlocked.Read(ref _phoneProgressAt) < 1500) return;
        // Only one status request runs at a time; the flag is cleared in the finally block, so a
        // failed send never blocks later updates.
        if (Interlocked.CompareExchange(ref _phoneProgressBusy, 1, 0) != 0) return;
        // The timestamp is set only after the busy flag is taken, so a call that lost the race
        // does not move the throttle window.
        Interlocked.Exchange(ref _phoneProgressAt, now);
        _ = Task.Run(async () =>
        {
            try { await PhoneStatusAsync(serial, "scan", $"{detail} · {current}/{total}", current, total); }
            catch (Exception) { /* arayüz göstergesi kabul vermezse tarama sürer */ }
            finally { Interlocked.Exchange(ref _phoneProgressBusy, 0); }
        });
    }

    private async Task PhoneStatusAsync(string serial, string mode, string detail = "", int current = -1, int total = -1)
    {
        try
        {
            // A pulse leaves both the open flag and the heartbeat as they are; close and lost stop
            // the heartbeat, and every other mode starts it for this serial.
            if (mode == "close") _helperMayBeOpen = false;
            else if (mode != "pulse") _helperMayBeOpen = true;
            if (mode is "close" or "lost")
            {
                _overlayBeat.Stop();
                _overlaySerial = null;
            }
            else if (mode != "pulse")
            {
                _overlaySerial = serial;
                if (!_overlayBeat.IsEnabled) _overlayBeat.Start();
            }
            await _adb.ShowPhoneStatusAsync(serial, mode, detail, current, total, CancellationToken.None);
        }
        catch (Exception) { /* bilgi overlay'i kabul vermezse kullanıcı onayı beklenmez */ }
    }

    private async Task RemoveGatedAsync(IReadOnlyList<AppRow> picked, bool manual = false)
    {
        if (HasPrompt || IsBusy) return;
        var outcome = await RemovalPolicy.RunAsync(
            picked,
            row => row.Decision,
            row => row.PackageName,
            row => row.ApkPath,
            allowed => AskAsync("Uygulama kaldırılsın mı?", CompactRemovalBody(allowed)),
            allowed => DeleteAsync(allowed, manual),
            manual);
        // Nothing was allowed, so the user is told that no app was removed; a partial denial is
        // reported with its count.
        if (outcome.Allowed.Count == 0)
        {
            Status = "Bu sonuç sınıfı için kaldırma önerilmiyor; uygulama silinmedi.";
            Write("Sonuç", Status, "warn", monitor: false);
        }
        else if (outcome.Denied.Count > 0)
            Write("Sonuç", $"{outcome.Denied.Count} uygulama sınıfı gereği kaldırılmadı.", "warn", monitor: false);
    }
}
