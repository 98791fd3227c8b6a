using System.IO;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeRix.Core.Security;

namespace BrivoVia;

public partial class VirusViewModel : ObservableObject
{
    private const string HelperReport = "files/scan/report.json";

    /// <summary>How long the helper may take to write its report.</summary>
    private static readonly TimeSpan PhoneReportWait = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Runs the on-phone helper and reads its per-app report. Null when there is none: a helper
    /// that cannot be installed turns on ADB-only mode, a report that does not come marks the
    /// report missing.
    /// </summary>
    private async Task<IReadOnlyList<PhoneApp>?> ReadPhoneAsync(string serial, int epoch, int expected)
    {
        try
        {
            if (!await _adb.HasScannerAsync(serial, CancellationToken.None))
            {
                Write("Tarama", "Telefon yardımcısı kuruluyor.", "text", monitor: false);
                var installed = await _adb.InstallPackageAsync(serial, SetupKit.ApkPath, CancellationToken.None);
                Write("Tarama", $"Yardımcı kurulumu: {(installed ? "tamam" : "başarısız")} · yöntem {First(_adb.LastInstallMethod, "-")} · {First(_adb.LastInstallFailure, "hata yok")}", installed ? "muted" : "warn");
                // An older helper that still works is used when the new one cannot be installed.
                if (!installed && !await _adb.HasUsableScannerAsync(serial, CancellationToken.None))
                {
                    _adbOnlyMode = true;
                    Write("Tarama", "Telefon yardımcısı kurulamadı; tarama yalnızca ADB ile sürüyor.", "warn", monitor: false);
                    return null;
                }
            }
            if (epoch != _epoch) return null;
            await _adb.ClearScanFileAsync(serial, HelperReport, CancellationToken.None);
            await _adb.StartScanActivityAsync(serial, CancellationToken.None, restart: true);
            ProgressText = "Telefon uygulamaları inceliyor";
            var started = DateTime.UtcNow;
            while (DateTime.UtcNow - started < PhoneReportWait)
            {
                if (epoch != _epoch) return null;
                string text;
                try { text = await _adb.ReadScanFileAsync(serial, HelperReport, CancellationToken.None); }
                catch (Exception) { text = ""; }
                var apps = PhoneReport.Read(text);
                if (apps is not null)
                {
                    await ReadHelperTimingAsync(serial);
                    Write("Tarama", $"Telefon raporu alındı: {apps.Count} uygulama (listede {expected}).", "text");
                    return apps;
                }
                // A link that drops for a moment is waited for; a phone that stays gone ends the wait.
                if (!await WaitForPhoneAsync(serial, TimeSpan.FromSeconds(20)))
                    throw new InvalidOperationException("Telefon bağlantısı kesildi.");
                // Progress runs from 30 toward 55 over the wait.
                Progress = 30 + (int)(25 * (DateTime.UtcNow - started) / PhoneReportWait);
                await Task.Delay(1000);
            }
            _phoneReportMissing = true;
            Write("Tarama", "Telefon raporu süresinde gelmedi; uygulama bilgileri cihaz dökümünden alındı.", "warn", monitor: false);
            return null;
        }
        catch (Exception ex)
        {
            _phoneReportMissing = true;
            Write("Tarama", "Telefon raporu alınamadı; uygulama bilgileri cihaz dökümünden alındı.", "warn", monitor: false);
            Write("Tarama", "Telefon raporu hatası: " + ex.Message.Replace(serial, "[cihaz]"), "warn");
            return null;
        }
    }

    /// <summary>
    /// The package com.pelberix.scan is this program's helper only when the APK at that path is the
    /// helper APK shipped with the program (same SHA-256).
    /// </summary>
    private async Task<bool> IsOwnScannerAsync(string serial, string apkPath)
    {
        try
        {
            if (!File.Exists(SetupKit.ApkPath)) return false;
            var remote = await _adb.ReadRemoteSha256Async(serial, apkPath, CancellationToken.None);
            if (remote is null) return false;
            var local = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(SetupKit.ApkPath)));
            return string.Equals(remote, local, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }
}
