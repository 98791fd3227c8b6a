using System.Collections.Concurrent;
using System.Globalization;
using BrivoVia.Licensing.Client;
using BrivoVia.Licensing.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeRix.Core.Diagnostics;
using PelbeRix.Core.Security;

namespace BrivoVia;

public partial class VirusViewModel : ObservableObject
{
    private bool ScanLicensed() => Licensed(LicenseFeatures.Scan);

    private bool FixLicensed() => Licensed(LicenseFeatures.DeviceFix);

    private bool RemoveLicensed() => Licensed(LicenseFeatures.Remove);

    /// <summary>
    /// The licence gate decides; a refusal is shown with the gate's own reason.
    /// </summary>
    private bool Licensed(string feature)
    {
        if (LicenseGate.Allows(feature, out var reason)) return true;
        Status = reason;
        Write("Sonuç", reason, "bad", monitor: false);
        return false;
    }

    // Platform certificates are not read from the phone, so platform-signed trust is never assumed.
    private readonly TrustContext _trust = new();

    /// <summary>
    /// The engine's facts for a row. FromPlayStore comes from the Play-installed set (null when the
    /// installer is unknown); evidence not given is kept from the row's earlier facts, and the
    /// scan's analysis gaps go with every app.
    /// </summary>
    private SecurityFacts Facts(AppRow row, PhoneApp? phone = null, AppBehavior? behavior = null, InstallSignal? installed = null, AdShow? ads = null)
    {
        var gaps = new[] { _systemListGap, _usageGap, _popupGap }.OfType<AnalysisGap>().ToList();
        return new SecurityFacts(row.PackageName, row.ApkPath)
        {
            Certificate = row.Certificate.Length > 0 ? row.Certificate : null,
            Sha256 = row.Sha256.Length > 0 ? row.Sha256 : null,
            FromPlayStore = _playInstalled.Contains(row.PackageName) ? true : row.Installer.Length > 0 ? false : null,
            IsSystemApp = _systemPackages.Contains(row.PackageName),
            Phone = phone ?? row.Facts?.Phone,
            Behavior = behavior ?? row.Facts?.Behavior,
            Install = installed ?? row.Facts?.Install,
            Ads = ads ?? row.Facts?.Ads,
            Gaps = gaps,
        };
    }

    private static bool IsPua(Decision? decision) => decision?.Class == DetectionClass.Pua;

    /// <summary>
    /// The bases of the threats with their counts, e.g. "tehdit kataloğu (2), APK içeriği (1)".
    /// </summary>
    private static string ThreatBasisText(IEnumerable<DetectionBasis> bases) =>
        string.Join(", ", bases.GroupBy(basis => basis).OrderByDescending(group => group.Count()).Select(group => (group.Key switch
        {
            DetectionBasis.Catalog => "tehdit kataloğu",
            DetectionBasis.Behavior => "cihazda gözlenen davranış",
            DetectionBasis.ApkContent => "APK içeriği",
            DetectionBasis.Runtime => "canlı gözlem",
            DetectionBasis.TechnicianReported => "teknisyen kaydı",
            _ => "belirtilmemiş",
        }) + $" ({group.Count()})"));

    private static string UsageCoverageText(UsageCoverage coverage) =>
        $"Kullanım geçmişi: {coverage.Packages} uygulamada {coverage.Events} olay"
        + (coverage.First is { } first && coverage.Last is { } last ? $" ({first:dd.MM HH:mm} – {last:dd.MM HH:mm})" : "")
        + (coverage.HasTaskRoot ? "; açılır pencerelerin kaynağı ayrılabiliyor." : "; açılır pencerelerin kaynağı ayrılamıyor.");

    /// <summary>
    /// The first value that is not blank, or "".
    /// </summary>
    private static string First(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";

    /// <summary>
    /// A readable name from a package name: its last part, split at '_' or '-' and capitalised, e.g.
    /// "com.example.flash_light" gives "Flash Light".
    /// </summary>
    private static string Pretty(string packageName)
    {
        var last = packageName.Split('.', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? packageName;
        var words = last.Split(['_', '-'], StringSplitOptions.RemoveEmptyEntries)
            .Select(word => char.ToUpper(word[0], CultureInfo.InvariantCulture) + word[1..]);
        return First(string.Join(" ", words), packageName);
    }

    /// <summary>
    /// Pulls the row's APK and analyses it through DeepScan, then shows the new verdict, its layers
    /// and the real digest. progress gets the analyses still running and the total, once per APK.
    /// </summary>
    private async Task PullAndJudgeAsync(string serial, AppRow row, string folder, DeepScan.Gates gates,
        Action<int, int> progress, CancellationToken token, ApkAnalysisCache? cache, ConcurrentBag<ApkTiming> timings)
    {
        Interlocked.Increment(ref _deepRunning);
        try
        {
            var (verdict, analyzed, sha256, timing) = await DeepScan.AnalyzeRemoteAsync(
                _adb, serial, row.PackageName, row.ApkPath, row.ToVerdict(), folder, row.Certificate, cache!, gates, token,
                string.IsNullOrEmpty(row.Sha256) ? null : row.Sha256);
            if (timing is not null) timings.Add(timing);
            OnUi(() =>
            {
                row.Apply(verdict);
                row.Layers = DeepScan.Layers(verdict, analyzed);
                if (sha256.Length > 0) row.Sha256 = sha256;
            });
        }
        finally
        {
            progress(Interlocked.Decrement(ref _deepRunning), _deepTotal);
        }
    }

    /// <summary>
    /// The one retry of a failed pull; when it fails too, the row keeps the verdict recorded for
    /// the first failure.
    /// </summary>
    private async Task TryRetryPullAsync(string serial, AppRow row, string folder, DeepScan.Gates gates,
        ConcurrentDictionary<AppRow, SecurityVerdict> originals, CancellationToken token,
        ApkAnalysisCache? cache, ConcurrentBag<ApkTiming> timings)
    {
        Status = $"{row.Name} yeniden deneniyor.";
        try
        {
            await PullAndJudgeAsync(serial, row, folder, gates, (_, _) => { }, token, cache, timings);
            Write("Analiz", $"{row.PackageName} yeniden denemede analiz edildi.");
        }
        catch (Exception ex)
        {
            if (originals.TryGetValue(row, out var original)) OnUi(() => { row.Apply(original); row.Selected = false; });
            Write("Analiz", $"{row.PackageName} yeniden denemede de analiz edilemedi: {ex.Message}".Replace(serial, "[cihaz]"), "warn");
        }
    }

    /// <summary>
    /// Marks the apps that another listed app installed: the installed row names its installer,
    /// and the installer row gets the Dropper layer.
    /// </summary>
    private void MarkDroppers(IReadOnlyDictionary<string, string> labels)
    {
        var byPackage = Rows.GroupBy(row => row.PackageName, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        foreach (var row in Rows)
        {
            if (row.Installer.Length == 0 || row.Installer == row.PackageName
                || !byPackage.TryGetValue(row.Installer, out var dropper) || dropper.Facts?.IsSystemApp == true) continue;
            var name = First(labels.GetValueOrDefault(dropper.PackageName), dropper.Name);
            var note = $" Bu uygulamayı {name} kurdu.";
            if (!row.Summary.Contains(note, StringComparison.Ordinal)) row.Summary += note;
            if (!dropper.Layers.Contains("Dropper", StringComparison.Ordinal)) dropper.Layers += " · Dropper";
            Write("Karar", $"{row.PackageName}: {dropper.PackageName} tarafından kuruldu (listedeki bir uygulama başka uygulama kurmuş).", "warn");
        }
    }
}
