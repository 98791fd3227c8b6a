/*
 * Prepares a Windows machine to talk to Android phones over USB. It makes sure adb and fastboot
 * exist, either already present, copied from a PelbeRix folder or downloaded and unpacked. It then
 * checks the helper APK, and downloads USB and chipset driver packages that are installed through
 * one elevated pnputil batch run. RunAsync drives these steps in a fixed order, reporting
 * percentage progress, and any exception ends the run. The tool queries prefer the downloaded copy
 * under local app data and fall back to the copy beside the executable. BindAdb and
 * MirrorForLocator write the chosen paths into the app's settings store and into a PelbeRix
 * settings.json.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.IO.Compression;
using PelbeRix.Core.Abstractions;

namespace BrivoVia;

/// <summary>
/// In-app Android kit setup: downloads platform-tools and USB drivers,
/// unpacks them into a user-writable folder, and mirrors what a proper ADB
/// install would have left behind (platform-tools folder + adbPath/fastbootPath
/// in the app's settings).
/// </summary>
internal static class SetupKit
{
    public const string PlatformToolsUrl = "https://dl.google.com/android/repository/platform-tools-latest-windows.zip";
    public const string UsbDriverUrl = "https://dl.google.com/android/repository/usb_driver_r13-windows.zip";
    // Microsoft's own signed driver packs for Qualcomm and MediaTek chipsets.
    public const string QualcommCabUrl =
        "https://catalog.s.download.windowsupdate.com/d/msdownload/update/driver/drvs/2022/01/" +
        "qcusbser_658af40f6f7a19d91820ba7dd8c62f5f81356c11.cab";
    public const string MediatekCabUrl =
        "https://catalog.s.download.windowsupdate.com/c/msdownload/update/driver/drvs/2016/08/" +
        "20913465_17e56bbd9fe9351b9477154c0414ce86e21a42bb.cab";

    /// <summary>
    /// All paths are computed once, when the type is first used, from the current user's local
    /// application data folder.
    /// </summary>
    public static string ToolsRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrivoVia");
    public static string PlatformDir { get; } = Path.Combine(ToolsRoot, "platform-tools");
    public static string DriverDir { get; } = Path.Combine(ToolsRoot, "drivers");
    public static string AdbExe { get; } = Path.Combine(PlatformDir, "adb.exe");
    public static string FastbootExe { get; } = Path.Combine(PlatformDir, "fastboot.exe");
    // Toolkit ADB that ships next to the application; downloaded
    // platform-tools take precedence when present.
    public static string BundledAdb { get; } = Path.Combine(
        AppContext.BaseDirectory, "platform-tools", "adb.exe");
    public static string BundledFastboot { get; } = Path.Combine(
        AppContext.BaseDirectory, "platform-tools", "fastboot.exe");
    public static string ApkPath { get; } = Path.Combine(
        AppContext.BaseDirectory, "Assets", "PelbeRixScan.apk");

    public static bool AdbReady() => File.Exists(AdbExe) || File.Exists(BundledAdb);
    /// <summary>
    /// Falls back to BundledAdb even when that file is missing too, so callers should check
    /// AdbReady first.
    /// </summary>
    public static string ActiveAdb() => File.Exists(AdbExe) ? AdbExe : BundledAdb;
    /// <summary>
    /// Chosen independently of adb, so a downloaded adb.exe without fastboot.exe pairs the
    /// downloaded adb with the bundled fastboot.
    /// </summary>
    public static string ActiveFastboot() => File.Exists(FastbootExe) ? FastbootExe : BundledFastboot;
    public static bool ApkReady() => File.Exists(ApkPath);
    /// <summary>
    /// The scan needs both pieces: adb from either source and the APK shipped beside the
    /// executable.
    /// </summary>
    public static bool IsReady() => AdbReady() && ApkReady();

    /// <summary>Points the settings at the toolkit adb (bundled or downloaded),
    /// fastboot included, when they differ from what is stored.</summary>
    public static void BindAdb(ISettingsStore settings)
    {
        // Without any adb the stored settings are left untouched rather than pointed at a missing
        // file.
        if (!AdbReady()) return;
        var adb = ActiveAdb();
        var fastboot = ActiveFastboot();
        var s = settings.Current;
        // Paths are compared case-insensitively, as Windows paths are, so a change of casing alone
        // does not trigger a save.
        if (string.Equals(s.AdbPath, adb, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(s.FastbootPath, fastboot, StringComparison.OrdinalIgnoreCase)) return;
        // The new values go into a clone of the current settings, which is then handed to Save,
        // instead of editing settings.Current in place.
        var c = s.Clone();
        c.AdbPath = adb;
        c.FastbootPath = fastboot;
        settings.Save(c);
    }

    public static async Task RunAsync(IProgress<SetupProgress> progress, CancellationToken token)
    {
        Directory.CreateDirectory(ToolsRoot);
        Directory.CreateDirectory(DriverDir);

        // 1) USB communication tools (needed for ADB + fastboot)
        progress.Report(new SetupProgress("Telefon bağlantısı", "Bilgisayar ile telefonun konuşması için gerekli araç hazırlanıyor.", 6));
        // Must finish before MirrorForLocator, which copies the folder of whichever adb is active
        // at that moment.
        await EnsurePlatformToolsAsync(progress, token).ConfigureAwait(false);
        MirrorForLocator();

        // 2) scan helper app (APK) must ship with the program.
        progress.Report(new SetupProgress("Tarama ekranı", "Telefonda görünecek yardımcı uygulama kontrol ediliyor.", 42));
        // Throws when the APK is missing, which stops setup before any driver is downloaded.
        EnsureApk();

        // 3) USB/chipset drivers: Google first, then Microsoft driver packs
        //    for Qualcomm / MediaTek.
        progress.Report(new SetupProgress("USB tanıma", "Kablonun telefonu tanıması için sürücüler alınıyor.", 50));
        // INF paths from all three packages are collected first so that InstallDriversAsync can
        // add them all under a single elevation prompt.
        var infs = new List<string>();
        infs.AddRange(await UnpackGoogleUsbAsync(progress, token).ConfigureAwait(false));
        progress.Report(new SetupProgress("USB tanıma", "Yaygın işlemci sürücüleri ekleniyor.", 68));
        infs.AddRange(await UnpackCabAsync(QualcommCabUrl, "qualcomm", token).ConfigureAwait(false));
        progress.Report(new SetupProgress("USB tanıma", "Yaygın işlemci sürücüleri ekleniyor.", 82));
        infs.AddRange(await UnpackCabAsync(MediatekCabUrl, "mediatek", token).ConfigureAwait(false));
        progress.Report(new SetupProgress("USB tanıma", "Windows sürücü onayı isteyecek. Lütfen Evet deyin.", 90));
        await InstallDriversAsync(infs, token).ConfigureAwait(false);

        // Reached only when no step threw; failures surface to the caller as exceptions, with no
        // final 100 report.
        progress.Report(new SetupProgress("Hazır", "Kurulum tamamlandı. Kabloyu takınca tarama başlayabilir.", 100));
    }

    private static async Task EnsurePlatformToolsAsync(IProgress<SetupProgress> progress, CancellationToken token)
    {
        // Toolkit adb already present (bundled or previously downloaded).
        if (AdbReady()) return;

        // Reuse an existing platform-tools copy under
        // %LocalAppData%\PelbeRix\platform-tools before downloading.
        var pelbeRix = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelbeRix", "platform-tools");
        // Only the presence of adb.exe is checked here; the whole folder is then copied, and the
        // result is checked again before skipping the download.
        if (File.Exists(Path.Combine(pelbeRix, "adb.exe")))
        {
            CopyTree(pelbeRix, PlatformDir);
            if (AdbReady()) return;
        }

        var zip = Path.Combine(ToolsRoot, "platform-tools.zip");
        // Progress for this download is mapped onto 6–32 of the overall bar, between the 6 and 42
        // reports in RunAsync.
        await DownloadAsync(PlatformToolsUrl, zip, "Android araçları", 6, 32, progress, token).ConfigureAwait(false);
        var unpack = Path.Combine(ToolsRoot, "unpack-platform");
        // Cleared first so files from an earlier, interrupted unpack cannot mix with this archive.
        ResetDir(unpack);
        ZipFile.ExtractToDirectory(zip, unpack);
        // adb.exe is searched at any depth because the archive may wrap the tools in a top-level
        // folder; that folder's contents become PlatformDir.
        var adb = Directory.GetFiles(unpack, "adb.exe", SearchOption.AllDirectories).FirstOrDefault()
                  ?? throw new InvalidOperationException("İndirilen pakette adb.exe yok.");
        ResetDir(PlatformDir);
        CopyTree(Path.GetDirectoryName(adb)!, PlatformDir);
        TryDelete(zip);
        TryDelete(unpack);
        // Final check that the copy produced a usable adb; leftover archive and unpack folders are
        // already removed by then.
        if (!AdbReady()) throw new InvalidOperationException("ADB kurulamadı.");
    }

    private static void EnsureApk()
    {
        if (!ApkReady()) throw new InvalidOperationException("Yardımcı APK pakette yok. Programı yeniden kurun.");
    }

    /// <summary>
    /// Makes the active tools (downloaded, else bundled) visible to other tooling:
    /// a platform-tools mirror under %LocalAppData%\PelbeRix plus a settings.json
    /// with AdbPath/FastbootPath pointing at those binaries.
    /// </summary>
    private static void MirrorForLocator()
    {
        var pelbeRix = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelbeRix", "platform-tools");
        // Mirroring is best effort: any copy failure is swallowed and setup continues.
        try
        {
            Directory.CreateDirectory(pelbeRix);
            CopyTree(Path.GetDirectoryName(ActiveAdb())!, pelbeRix);
        }
        catch { }

        try
        {
            var settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PelbeRix", "settings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
            // A missing or blank file is treated as an empty JSON object, so every key falls back
            // to its default.
            var existing = File.Exists(settingsPath) ? File.ReadAllText(settingsPath) : "{}";
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(existing) ? "{}" : existing);
            var root = doc.RootElement;
            // Only these five keys are written back, so any other key in an existing file is
            // dropped. Language defaults to "tr", AutoScan to true and ConfirmReboot to false. The
            // two tool paths always take the active values.
            var merged = new Dictionary<string, object?>
            {
                ["Language"]      = root.TryGetProperty("Language", out var l) ? l.GetString() : "tr",
                ["AdbPath"]       = ActiveAdb(),
                ["FastbootPath"]  = ActiveFastboot(),
                ["AutoScan"]      = !root.TryGetProperty("AutoScan", out var a) || a.GetBoolean(),
                ["ConfirmReboot"] = root.TryGetProperty("ConfirmReboot", out var c) && c.GetBoolean()
            };
            // A value of the wrong JSON type (for example a non-boolean AutoScan) throws, and the
            // catch below then leaves the file unchanged.
            File.WriteAllText(settingsPath, JsonSerializer.Serialize(merged, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    private static async Task<IReadOnlyList<string>> UnpackGoogleUsbAsync(IProgress<SetupProgress>? progress, CancellationToken token)
    {
        var zip = Path.Combine(DriverDir, "google-usb.zip");
        // Maps its progress onto 50–62, between the 50 and 68 reports in RunAsync.
        await DownloadAsync(UsbDriverUrl, zip, "USB sürücüleri", 50, 62, progress, token).ConfigureAwait(false);
        var unpack = Path.Combine(DriverDir, "google");
        ResetDir(unpack);
        ZipFile.ExtractToDirectory(zip, unpack);
        TryDelete(zip);
        // Only android_winusb.inf is returned from this archive, at any depth; other INF files in
        // it are not installed.
        return Directory.GetFiles(unpack, "android_winusb.inf", SearchOption.AllDirectories);
    }

    /// <summary>
    /// Downloads a Microsoft driver CAB and returns its INF files.
    /// Files with "xp" in their name are skipped.
    /// </summary>
    private static async Task<IReadOnlyList<string>> UnpackCabAsync(string url, string key, CancellationToken token)
    {
        var cab = Path.Combine(DriverDir, key + ".cab");
        var unpack = Path.Combine(DriverDir, key);
        // With a null progress and a 0–0 range, DownloadAsync reports nothing, so only RunAsync's
        // own reports cover these downloads.
        await DownloadAsync(url, cab, "USB sürücüleri", 0, 0, null, token).ConfigureAwait(false);
        ResetDir(unpack);
        await ExpandCabAsync(cab, unpack, token).ConfigureAwait(false);
        TryDelete(cab);
        // Each call uses its key for both the CAB name and the unpack folder, so the qualcomm and
        // mediatek runs do not overwrite each other.
        return Directory.GetFiles(unpack, "*.inf", SearchOption.AllDirectories)
            .Where(path => !Path.GetFileName(path).Contains("xp", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>One elevation covers every driver package.</summary>
    private static async Task InstallDriversAsync(IReadOnlyList<string> infs, CancellationToken token)
    {
        // With nothing to install no batch file is written and no elevation prompt appears.
        if (infs.Count == 0) return;
        var cmd = Path.Combine(DriverDir, "install.cmd");
        var log = Path.Combine(DriverDir, "install.log");
        var body = new StringBuilder();
        body.AppendLine("@echo off");
        foreach (var inf in infs)
            body.AppendLine($"pnputil /add-driver \"{inf.Replace("%", "%%")}\" /install");
        // After all packages are added, pnputil rescans devices so that already-plugged phones can
        // pick up the new drivers.
        body.AppendLine("pnputil /scan-devices");
        body.AppendLine("echo DONE");
        // Written without a byte-order mark so that cmd reads the first line as @echo off rather
        // than as an unknown command.
        File.WriteAllText(cmd, body.ToString(), new UTF8Encoding(false));
        // Removing the old log means its contents after the run come only from this run.
        if (File.Exists(log)) File.Delete(log);
        // The runas verb requires UseShellExecute, which is why output goes to the log through cmd
        // redirection instead of being captured by the process.
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"))
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
            // cmd strips the first and last quote of the line, so the whole command is quoted once
            // more to keep the quotes around both paths.
            Arguments = $"/c \"\"{cmd}\" > \"{log}\" 2>&1\""
        };
        try
        {
            using var process = Process.Start(psi);
            // A null process is treated as nothing to wait for; the method returns without error.
            if (process is null) return;
            await process.WaitForExitAsync(token).ConfigureAwait(false);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Only native error 1223 is turned into this request for administrator approval; other
            // start failures propagate as they are.
            throw new InvalidOperationException("Sürücü kurulumu için yönetici onayı verin.");
        }
    }

    private static async Task ExpandCabAsync(string cab, string destination, CancellationToken token)
    {
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "expand.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // -F:* asks expand.exe to extract every file in the CAB into the destination folder.
        psi.ArgumentList.Add("-F:*");
        psi.ArgumentList.Add(cab);
        psi.ArgumentList.Add(destination);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("expand.exe yok.");
        await process.WaitForExitAsync(token).ConfigureAwait(false);
        // A non-zero exit code from expand.exe fails the whole setup, since its INF files would be
        // missing.
        if (process.ExitCode != 0) throw new InvalidOperationException("Sürücü paketi açılamadı.");
    }

    /// <summary>
    /// One shared client serves every download in the kit.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(8) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("BrivoVia/1.3.0");
        return client;
    }

    private static async Task DownloadAsync(string url, string destination, string title,
        double from, double to, IProgress<SetupProgress>? progress, CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // When the server sends no Content-Length, total stays 0 and the loop copies the file
        // without reporting progress.
        var total = response.Content.Headers.ContentLength ?? 0L;
        await using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        await using var output = File.Create(destination);
        var buffer = new byte[81920];
        long read = 0;
        int n;
        while ((n = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), token).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, n), token).ConfigureAwait(false);
            read += n;
            // Example: from 6, to 32, total 1000 and 500 bytes read gives 6 + 26 × 500 / 1000 = 19
            // percent.
            if (progress is not null && total > 0 && to > from)
                progress.Report(new SetupProgress(title, "Dosyalar alınıyor, lütfen bekleyin.", from + (to - from) * read / total));
        }
    }

    private static void CopyTree(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        // Each target path is made by swapping the source prefix for the destination; directories
        // are created first so every file copy has a parent.
        foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(source, destination, StringComparison.OrdinalIgnoreCase));
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            File.Copy(file, file.Replace(source, destination, StringComparison.OrdinalIgnoreCase), true);
    }

    private static void ResetDir(string path)
    {
        // Recursive delete then recreate leaves an empty folder whether or not it existed.
        if (Directory.Exists(path)) Directory.Delete(path, true);
        Directory.CreateDirectory(path);
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Handles both files and folders; failures are swallowed so cleanup never aborts
            // setup.
            if (File.Exists(path)) File.Delete(path);
            else if (Directory.Exists(path)) Directory.Delete(path, true);
        }
        catch { }
    }
}
