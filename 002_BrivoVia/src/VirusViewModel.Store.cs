/*
 * Keeps the scanner's small on-disk stores under SetupKit.ToolsRoot: trusted packages in safe.txt
 * (one per line), scan history in history.tsv (serial, tab, summary line, appended), package icons
 * as .png files in the icons folder, and one indented JSON debug report per scan in the reports
 * folder. Icons come in as base64, are decoded to bytes for disk and to frozen WPF images for
 * display. Every method that touches the disk catches its own exceptions and either returns an
 * empty or null result or logs a line through Write, so a disk failure never stops a scan.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeRix.Core.Security;

namespace BrivoVia;

public partial class VirusViewModel : ObservableObject
{
    // Kullanıcının güvenli işaretlediği paketler, satır başına bir paket.
    private static readonly string SafeFile = Path.Combine(SetupKit.ToolsRoot, "safe.txt");

    // Tarama geçmişi: seri numarası, sekme, satır.
    private static readonly string HistoryFile = Path.Combine(SetupKit.ToolsRoot, "history.tsv");

    /// <summary>
    /// The phone's system packages and the user's trusted ones, handed to the device audit.
    /// </summary>
    private IReadOnlySet<string> Trusted => _safe.Union(_systemPackages).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Lines are trimmed and blank ones dropped; duplicates collapse in the set, so " com.a ", ""
    /// and "com.a" give one entry "com.a".
    /// </summary>
    private static HashSet<string> LoadSafe()
    {
        try
        {
            return File.Exists(SafeFile)
                ? File.ReadAllLines(SafeFile).Select(line => line.Trim()).Where(line => line.Length > 0).ToHashSet(StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
        }
        catch (Exception) { return new HashSet<string>(StringComparer.Ordinal); }
    }

    /// <summary>
    /// Rewrites the whole file in ordinal order, so the same set always gives the same file; a
    /// failure is only logged.
    /// </summary>
    private void SaveSafe()
    {
        try
        {
            Directory.CreateDirectory(SetupKit.ToolsRoot);
            File.WriteAllLines(SafeFile, _safe.Order(StringComparer.Ordinal));
        }
        catch (Exception ex) { Write("Sonuç", "Güvenilen uygulamalar kaydedilemedi: " + ex.Message, "warn", monitor: false); }
    }

    /// <summary>
    /// Null, empty or whitespace input gives null; bad base64 or bytes that are not an image also
    /// give null instead of throwing.
    /// </summary>
    private ImageSource? Decode(string? iconBase64)
    {
        if (string.IsNullOrWhiteSpace(iconBase64)) return null;
        try { return Image(Convert.FromBase64String(iconBase64)); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// OnLoad reads the whole stream during EndInit, so disposing the stream afterwards is allowed;
    /// Freeze makes the image usable from threads other than the one that built it.
    /// </summary>
    private static ImageSource Image(byte[] png)
    {
        using var stream = new MemoryStream(png);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// The package name is used as the file name as it stands, so com.a maps to icons/com.a.png.
    /// </summary>
    private string IconFile(string packageName) => Path.Combine(_iconDir, packageName + ".png");

    /// <summary>
    /// Writes the decoded bytes unchanged; an empty icon is skipped and any write error is ignored,
    /// so only the display cache is affected.
    /// </summary>
    private void SaveIcon(string packageName, string? iconBase64)
    {
        if (string.IsNullOrWhiteSpace(iconBase64)) return;
        try
        {
            Directory.CreateDirectory(_iconDir);
            File.WriteAllBytes(IconFile(packageName), Convert.FromBase64String(iconBase64));
        }
        catch (Exception) { /* simge önbelleği yalnızca görünüm içindir */ }
    }

    /// <summary>
    /// A missing file gives null; an unreadable or undecodable one also gives null.
    /// </summary>
    private ImageSource? LoadCachedIcon(string packageName)
    {
        try { return File.Exists(IconFile(packageName)) ? Image(File.ReadAllBytes(IconFile(packageName))) : null; }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Adds the finished scan to this phone's history, newest first, and keeps it on disk so the
    /// phone's earlier scans show again when it returns.
    /// </summary>
    private void RememberScan(string serial, int reportedSites)
    {
        // The summary takes Score, ThreatCount and ReviewCount as they are now, with a timestamp
        // in dd.MM.yyyy HH:mm format; the date pattern also gives the on-disk order.
        var line = $"{DateTime.Now:dd.MM.yyyy HH:mm} · {First(DeviceTitle, "Telefon")} · puan {Score} · {ThreatCount} tehdit · {ReviewCount} inceleme · {reportedSites} reklam sitesi";
        // The on-screen history is updated at index 0 before the disk write, so it shows even when
        // saving fails.
        OnUi(() => History.Insert(0, new HistoryRow(line)));
        try
        {
            Directory.CreateDirectory(SetupKit.ToolsRoot);
            // The tab after the serial is the separator LoadHistory splits on; appending keeps
            // older scans in the file.
            File.AppendAllLines(HistoryFile, [serial + "\t" + line]);
        }
        catch (Exception ex) { Write("Tarama", "Tarama geçmişi kaydedilemedi: " + ex.Message, "muted"); }
    }

    /// <summary>
    /// Reading the file in reverse puts the newest appended line first, the same order RememberScan
    /// gives by inserting at 0.
    /// </summary>
    private void LoadHistory(string serial)
    {
        History.Clear();
        try
        {
            if (!File.Exists(HistoryFile)) return;
            foreach (var line in File.ReadAllLines(HistoryFile).Reverse())
            {
                var tab = line.IndexOf('\t');
                // tab > 0 skips lines with no tab or an empty serial; the serial must match
                // exactly, so for "ABC" the line "ABC\tsummary" adds "summary".
                if (tab > 0 && line[..tab] == serial) History.Add(new HistoryRow(line[(tab + 1)..]));
            }
        }
        catch (Exception) { /* geçmiş okunamazsa liste boş kalır */ }
    }

    /// <summary>
    /// Writes the scan's debug report (schema DeepScan.ReportSchema) beside the app's other files:
    /// timings, the device, and per row its result and decision; the serial is left out.
    /// </summary>
    private void WriteDebugReport()
    {
        try
        {
            var folder = Path.Combine(SetupKit.ToolsRoot, "reports");
            Directory.CreateDirectory(folder);
            // The name has one-second resolution, so a second report in the same second overwrites
            // the first.
            var file = Path.Combine(folder, $"scan-{DateTime.Now:yyyyMMdd-HHmmss}.json");
            // Blocking gaps get a trailing "!", so a blocking code X is written as "X!"; a row
            // without a decision gets null there, and only checks whose state is not Clean are
            // listed, while ActiveSpam is given as a count.
            var report = new
            {
                schema = DeepScan.ReportSchema,
                created = DateTimeOffset.Now,
                catalog = DeepScan.CatalogLine(),
                device = new { title = DeviceTitle, model = DeviceModelCode, market = MarketName, sdk = DeviceSdk },
                phoneReportMissing = _phoneReportMissing,
                adbOnly = _adbOnlyMode,
                timing = new { stages = _stageText, adb = _adbDiagText, helper = _helperTimingText, deep = _deepTimingText, fast = _fastScanText },
                rows = Rows.Select(row => new
                {
                    package = row.PackageName,
                    level = row.Level.ToString(),
                    badge = row.Badge,
                    layers = row.Layers,
                    sha256 = row.Sha256,
                    installer = row.Installer,
                    decision = row.Decision is { } decision
                        ? new
                        {
                            @class = decision.Class.ToString(),
                            basis = decision.Basis.ToString(),
                            confidence = decision.Confidence.ToString(),
                            action = decision.Action.ToString(),
                            gaps = decision.Gaps.Select(gap => gap.Code + (gap.Blocking ? "!" : "")).ToList(),
                        }
                        : null,
                }).ToList(),
                checks = _device.Checks.Where(check => check.State != CheckState.Clean)
                    .Select(check => new { key = check.Key, state = check.State.ToString(), value = check.Value }).ToList(),
                activeSpam = _device.ActiveSpam.Count,
            };
            // The enum values were already turned into strings above, so the JSON carries names,
            // not numbers; @class is written as "class".
            File.WriteAllText(file, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
            Write("Tarama", "Tarama raporu yazıldı: " + file, "muted");
        }
        catch (Exception ex) { Write("Tarama", "Tarama raporu yazılamadı: " + ex.Message, "muted"); }
    }
}
