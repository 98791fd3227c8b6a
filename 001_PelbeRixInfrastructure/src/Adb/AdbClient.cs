/*
 * Drives the adb command-line tool to query, configure and clean an Android device chosen by
 * serial. Most public methods check the serial, build an argument list and pass it to RunAsync.
 * RunAsync finds adb through the tool locator, allows at most three adb processes at once through
 * a shared static semaphore, times each call and applies a per-call timeout. Output is returned
 * raw, handed to parser classes, or reduced to a bool, null or empty result. Methods that change
 * the device first check names or paths against guard helpers, and return false or skip the item
 * when the check rejects it.
 */
using PelbeRix.Core.Abstractions;
using PelbeRix.Core.Parsing;
using PelbeRix.Core.Models;
using PelbeRix.Core.Operations;
using PelbeRix.Infrastructure.Process;
using PelbeRix.Core.Diagnostics;

namespace PelbeRix.Infrastructure.Adb;

/// <summary>
/// tools.FindAdb is called again for every command and for each screen capture, so the adb path is
/// never cached by this class.
/// </summary>
public sealed class AdbClient(IToolLocator tools) : IAdbClient
{
    /// <summary>Uses the tool locator over the saved settings, as the program's container does.</summary>
    public AdbClient() : this(new Tools.ToolLocator(new Application.Settings.JsonSettingsStore())) { }

    /// <summary>
    /// Builds a new locator over a new settings store on each call, separate from the locator any
    /// instance was given.
    /// </summary>
    public static string? FindAdb() => new Tools.ToolLocator(new Application.Settings.JsonSettingsStore()).FindAdb();

    /// <summary>
    /// Maps a probe name to the arguments placed after "-s serial". Lookup is ordinal, so "Display"
    /// is not found. The overlay entry runs a shell loop that prints "@" plus each third-party
    /// package name, followed by that package's SYSTEM_ALERT_WINDOW app-op line, so callers can
    /// split the output on the "@" markers.
    /// </summary>
    private static readonly Dictionary<string, string[]> Probes = new(StringComparer.Ordinal)
    {
        ["display"] = ["shell", "dumpsys", "display"],
        ["input"] = ["shell", "dumpsys", "input"],
        ["storage"] = ["shell", "df", "/data"],
        ["kernel"] = ["shell", "uname", "-r"],
        ["sensors"] = ["shell", "dumpsys", "sensorservice"],
        ["usb"] = ["shell", "dumpsys", "usb"],
        ["camera"] = ["shell", "dumpsys", "media.camera"],
        ["audio"] = ["shell", "dumpsys", "audio"],
        ["touch"] = ["shell", "getevent", "-c", "20"],
        ["overlay"] = ["shell",
            "for p in $(pm list packages -3 | cut -d: -f2); do " +
            "echo @$p; appops get $p SYSTEM_ALERT_WINDOW; done"]
    };

    /// <summary>
    /// "devices" is not tied to a serial, and the exit code is not checked. The parser receives
    /// whatever stdout adb produced, even after a failure.
    /// </summary>
    public async Task<IReadOnlyList<AdbListedDevice>> ListDevicesAsync(CancellationToken cancellationToken)
        => AdbPropertyParser.ParseDevices((await RunAsync(["devices"], cancellationToken, 15000)).Stdout);

    /// <summary>
    /// Sends "reconnect" to the adb server without a serial and discards the process result, so a
    /// failed reconnect is not reported.
    /// </summary>
    public Task NudgeAsync(CancellationToken cancellationToken) => RunAsync(["reconnect"], cancellationToken, 8000);

    public async Task<IReadOnlyDictionary<string, string>> GetPropertiesAsync(
        string serial, CancellationToken cancellationToken)
    {
        // Every serial-scoped method validates the serial with SerialRules.Ensure before the
        // serial is placed on any adb command line.
        SerialRules.Ensure(serial);
        var result = await RunAsync(["-s", serial, "shell", "getprop"], cancellationToken, 20000);
        // Throws only when adb exits nonzero and stdout is blank. A nonzero exit that still
        // produced output is parsed normally. The message is the trimmed stderr, or fixed text
        // when stderr is blank.
        if (result.ExitCode != 0 && string.IsNullOrWhiteSpace(result.Stdout))
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(result.Stderr) ? "adb getprop failed." : result.Stderr.Trim());
        return AdbPropertyParser.Parse(result.Stdout);
    }

    public async Task<IReadOnlyList<string>> ReadImeisAsync(string serial, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        // Keeps values in first-seen order and drops duplicates across both queries through
        // List.Contains.
        var found = new List<string>();
        // Both parcel forms of the same service call are always sent, one without and one with an
        // extra i32 1 argument. Their decoded results are merged.
        string[][] queries =
        [
            ["-s", serial, "shell", "service", "call", "iphonesubinfo", "1", "s16", "com.android.shell"],
            ["-s", serial, "shell", "service", "call", "iphonesubinfo", "1", "i32", "1", "s16", "com.android.shell"]
        ];
        foreach (var query in queries)
        {
            // Any failure other than cancellation, such as adb missing or an unreadable parcel, is
            // swallowed so the other query still runs. The method can therefore return an empty
            // list.
            try
            {
                var result = await RunAsync(query, cancellationToken, 8000);
                foreach (var value in ImeiParcel.Read(result.Stdout))
                    if (!found.Contains(value)) found.Add(value);
            }
            catch (OperationCanceledException) { throw; }
            catch { }
        }
        return found;
    }

    public Task RebootAsync(string serial, AdbRebootTarget target, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        // Shutdown goes through the device shell's "reboot -p" rather than adb reboot. An
        // undefined enum value throws before any process starts. The exit code of the reboot
        // command is not checked.
        string[] args = target switch
        {
            AdbRebootTarget.System => ["-s", serial, "reboot"],
            AdbRebootTarget.Recovery => ["-s", serial, "reboot", "recovery"],
            AdbRebootTarget.Bootloader => ["-s", serial, "reboot", "bootloader"],
            AdbRebootTarget.Download => ["-s", serial, "reboot", "download"],
            AdbRebootTarget.Sideload => ["-s", serial, "reboot", "sideload"],
            AdbRebootTarget.Shutdown => ["-s", serial, "shell", "reboot", "-p"],
            _ => throw new ArgumentOutOfRangeException(nameof(target))
        };
        return RunAsync(args, cancellationToken, 20000);
    }

    public async Task<string> ReadBatteryAsync(string serial, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        var result = await RunAsync(["-s", serial, "shell", "dumpsys", "battery"], cancellationToken, 15000);
        // Same failure rule as getprop: a throw only when the exit is nonzero and stdout is empty.
        if (result.ExitCode != 0 && string.IsNullOrWhiteSpace(result.Stdout))
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(result.Stderr) ? "adb dumpsys battery failed." : result.Stderr.Trim());
        return result.Stdout;
    }

    public async Task<string> ReadProbeAsync(string serial, string probe, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        // An unknown probe name throws before adb is even located.
        if (!Probes.TryGetValue(probe, out var args))
            throw new ArgumentOutOfRangeException(nameof(probe));
        // The spread splices the probe arguments after the serial, so "kernel" becomes -s serial
        // shell uname -r. touch gets 4 s because getevent -c 20 waits until 20 input events
        // arrive. overlay gets 45 s for its per-package loop. All other probes get 15 s.
        var result = await RunAsync(
            ["-s", serial, .. args], cancellationToken,
            probe switch { "touch" => 4000, "overlay" => 45000, _ => 15000 });
        if (result.ExitCode != 0 && string.IsNullOrWhiteSpace(result.Stdout))
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(result.Stderr) ? "adb probe failed." : result.Stderr.Trim());
        return result.Stdout;
    }

    // screencap writes \r\n over ADB's shell and corrupts PNG bytes, so the
    // raw stream is pulled directly from exec-out instead.
    public async Task CaptureScreenAsync(string serial, string destination, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        // This method starts its own process rather than calling RunAsync, so it does not count
        // against Gate and is not timed by AdbDiagnostics.
        var adb = tools.FindAdb() ?? throw new InvalidOperationException("adb.exe was not found.");
        var folder = Path.GetDirectoryName(destination);
        // Creates the parent folder if needed. A bare file name has no folder and is written
        // relative to the current directory.
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = adb, UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
        };
        // ArgumentList passes each item as a separate argument, so the serial never needs quoting.
        startInfo.ArgumentList.Add("-s");
        startInfo.ArgumentList.Add(serial);
        startInfo.ArgumentList.Add("exec-out");
        startInfo.ArgumentList.Add("screencap");
        startInfo.ArgumentList.Add("-p");
        using var process = new System.Diagnostics.Process { StartInfo = startInfo };
        if (!process.Start()) throw new InvalidOperationException("adb screencap failed.");
        // stderr is drained at the same time as stdout is copied, so a full stderr pipe cannot
        // stall adb during the copy.
        var errors = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            // The file is closed at the end of this block, before the exit wait, so the image is
            // flushed even if the wait later times out.
            await using (var file = System.IO.File.Create(destination))
                await process.StandardOutput.BaseStream.CopyToAsync(file, cancellationToken);
            await errors;
            // The 15 s limit covers only the wait for adb to exit after stdout has closed, and is
            // linked with the caller's token.
            using var timeout = new CancellationTokenSource(15000);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
            await process.WaitForExitAsync(linked.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancelled copy or an exit wait that timed out leaves adb running; it is killed.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }
        // A missing file, a nonzero exit, or a file under 8 bytes all count as failure. The
        // partial file is left on disk in that case.
        if (process.ExitCode != 0 || !File.Exists(destination) || new FileInfo(destination).Length < 8)
            throw new InvalidOperationException("adb screencap failed.");
    }

    public async Task<IReadOnlyList<string>> ListThirdPartyPackagesAsync(string serial, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        // -f adds each package's APK path and -3 limits the list to third-party packages. The
        // parser receives the exit code and both streams so it can decide what counts as failure.
        var result = await RunAsync(["-s", serial, "shell", "pm", "list", "packages", "-f", "-3"], cancellationToken, 30000);
        return Core.Security.PackageListParser.Parse(result.ExitCode, result.Stdout, result.Stderr);
    }

    public async Task<string?> ReadRemoteSha256Async(string serial, string remotePath, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        // Returns null for a rejected path, a nonzero exit, or output that is not a digest.
        if (!SafeInstalledApkPath(remotePath)) return null;
        var result = await RunAsync(["-s", serial, "shell", "sha256sum", remotePath], cancellationToken, 30000);
        if (result.ExitCode != 0) return null;
        // The first whitespace-separated token is the digest. It is kept only if it is exactly 64
        // hex characters, and it is returned in lowercase.
        var token = result.Stdout.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return token is { Length: 64 } && token.All(Uri.IsHexDigit) ? token.ToLowerInvariant() : null;
    }

    public async Task<long?> ReadRemoteSizeAsync(string serial, string remotePath, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        if (!SafeInstalledApkPath(remotePath)) return null;
        var result = await RunAsync(["-s", serial, "shell", "stat", "-c", "%s", remotePath], cancellationToken, 15000);
        if (result.ExitCode != 0) return null;
        // NumberStyles.None rejects signs, spaces and group separators, so "1234" gives 1234 while
        // "-1" or "1,234" give null.
        var token = result.Stdout.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return long.TryParse(token, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var size) && size >= 0 ? size : null;
    }

    public async Task<IReadOnlyList<Core.Parsing.ShellAppInfo>> ReadShellLabelsAsync(
        string serial, IReadOnlyList<string> packages, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        // The helper jar is expected under Assets next to the application. If it is absent, the
        // method returns an empty list without touching the device.
        var jar = Path.Combine(AppContext.BaseDirectory, "Assets", "PelbeRixShell.jar");
        // Unsafe names are dropped and duplicates are removed with ordinal comparison. If no names
        // remain, nothing is pushed.
        var names = packages.Where(Core.Security.PackageGuard.IsSafeName).Distinct(StringComparer.Ordinal).ToList();
        if (names.Count == 0 || !File.Exists(jar)) return [];
        var all = new List<Core.Parsing.ShellAppInfo>();
        // A failure other than cancellation returns the labels gathered so far. Cancellation
        // propagates to the caller.
        try
        {
            // If the push fails, the method returns an empty list, but the finally block still
            // tries to delete the remote jar.
            if ((await RunAsync(["-s", serial, "push", jar, "/data/local/tmp/PelbeRixShell.jar"], cancellationToken, 30000)).ExitCode != 0)
                return [];
            // Packages go in batches of 40 per app_process run. For example, 95 names give runs of
            // 40, 40 and 15, and each run's parsed lines are appended in order.
            foreach (var chunk in names.Chunk(40))
            {
                // The shell sets CLASSPATH to the pushed jar and app_process starts the named
                // class, with the package names as its arguments.
                var command = new List<string>
                {
                    "-s", serial, "shell", "CLASSPATH=/data/local/tmp/PelbeRixShell.jar",
                    "app_process", "/system/bin", "com.pelberix.scan.ShellLabels"
                };
                command.AddRange(chunk);
                var result = await RunAsync([.. command], cancellationToken, 40000);
                all.AddRange(Core.Parsing.ShellLabelParser.Parse(result.Stdout));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return all; }
        finally
        {
            // Uses CancellationToken.None so the temporary jar is removed even after cancellation.
            // Any error from this cleanup is ignored.
            try { await RunAsync(["-s", serial, "shell", "rm", "-f", "/data/local/tmp/PelbeRixShell.jar"], CancellationToken.None, 15000); }
            catch (Exception) { }
        }
        return all;
    }

    /// <summary>
    /// Limits paths that reach the device shell. A path must start with /data/app/, end in .apk, be
    /// under 300 characters, contain no "..", and use only ASCII letters, digits and . _ - / + = ~.
    /// For example, /data/app/~~ab==/p-1/base.apk passes, while a path containing a space fails.
    /// </summary>
    private static bool SafeInstalledApkPath(string path) =>
        path.StartsWith("/data/app/", StringComparison.Ordinal) &&
        path.EndsWith(".apk", StringComparison.Ordinal) &&
        path.Length < 300 &&
        !path.Contains("..", StringComparison.Ordinal) &&
        path.All(character => char.IsAsciiLetterOrDigit(character) ||
            character is '.' or '_' or '-' or '/' or '+' or '=' or '~');

    public async Task<IReadOnlyList<string>> ListSystemPackagesAsync(string serial, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        // Each returned line keeps its "package:" prefix. Blank lines are removed and trimming
        // strips trailing carriage returns.
        var result = await RunAsync(["-s", serial, "shell", "pm", "list", "packages", "-s"], cancellationToken, 30000);
        if (result.ExitCode != 0 && string.IsNullOrWhiteSpace(result.Stdout))
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(result.Stderr) ? "adb pm list -s failed." : result.Stderr.Trim());
        return result.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    public async Task<string?> ListAllPackagesRawAsync(string serial, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        var result = await RunAsync(["-s", serial, "shell", "pm", "list", "packages"], cancellationToken, 30000);
        // Returns null instead of throwing when adb exits nonzero or prints nothing.
        return result.ExitCode == 0 && !string.IsNullOrWhiteSpace(result.Stdout) ? result.Stdout : null;
    }

    public async Task<string> ReadWindowFocusAsync(string serial, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        // Returns the whole dumpsys window output; any extraction of the focused window is left to
        // the caller.
        var result = await RunAsync(["-s", serial, "shell", "dumpsys", "window"], cancellationToken, 20000);
        if (result.ExitCode != 0 && string.IsNullOrWhiteSpace(result.Stdout))
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(result.Stderr) ? "adb dumpsys window failed." : result.Stderr.Trim());
        return result.Stdout;
    }

    public async Task<string> ReadPackageCatalogAsync(string serial, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        var result = await RunAsync(
            ["-s", serial, "shell", "dumpsys", "package"],
            cancellationToken, 40000);
        if (result.ExitCode != 0 && string.IsNullOrWhiteSpace(result.Stdout))
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(result.Stderr) ? "adb dumpsys package failed." : result.Stderr.Trim());
        return result.Stdout;
    }

    public async Task<string> ReadDumpAsync(string serial, string service, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        // Only these four dumpsys services are accepted and any other name throws. usagestats and
        // notification get 40 s, the other two get 20 s.
        if (service is not ("accessibility" or "device_policy" or "usagestats" or "notification"))
            throw new ArgumentOutOfRangeException(nameof(service));
        var result = await RunAsync(["-s", serial, "shell", "dumpsys", service], cancellationToken,
            service is "usagestats" or "notification" ? 40000 : 20000);
        if (result.ExitCode != 0 && string.IsNullOrWhiteSpace(result.Stdout))
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(result.Stderr) ? "adb dumpsys failed." : result.Stderr.Trim());
        return result.Stdout;
    }

    public async Task<bool> PullFileAsync(string serial, string remotePath, string localPath, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        // Returns false for a remote path that PackageGuard does not list, without touching the
        // local disk.
        if (!Core.Security.PackageGuard.IsListedPath(remotePath)) return false;
        var folder = Path.GetDirectoryName(localPath);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        // Deletes any old local file first, so a stale copy cannot be counted as a completed pull.
        // A missing file is then treated as length 0.
        File.Delete(localPath);
        var result = await RunAsync(["-s", serial, "pull", remotePath, localPath], cancellationToken, 180000);
        var length = File.Exists(localPath) ? new FileInfo(localPath).Length : 0L;
        // ApkPull.IsComplete judges the exit code, the combined output and the local size
        // together. When it rejects the pull, the partial file is deleted.
        if (Core.Security.ApkPull.IsComplete(result.ExitCode, result.Stdout + "\n" + result.Stderr, length))
            return true;
        File.Delete(localPath);
        return false;
    }

    public async Task<bool> InstallPackageAsync(string serial, string apkPath, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        var full = Path.GetFullPath(apkPath);
        // Only a file literally named PelbeRixScan.apk is accepted, compared case-insensitively.
        if (!full.EndsWith(Path.DirectorySeparatorChar + "PelbeRixScan.apk", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(full))
        {
            // On this early return only LastInstallFailure changes; the other LastInstall
            // properties keep their earlier values.
            LastInstallFailure = "APK_MISSING";
            return false;
        }
        LastInstallFailure = "";
        LastInstallMethod = "";
        LastInstallRaw = "";
        // Reads the whole APK into memory to hash it. Convert.ToHexString returns uppercase hex.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            await File.ReadAllBytesAsync(full, cancellationToken)));
        // The AdbRunner delegate sends the install flow's adb calls through RunAsync, so they
        // share Gate, the timeouts and diagnostics. The flow also receives the serial, the full
        // path, the hash, HelperVersion, the package id and null.
        var result = await HelperInstallFlow.InstallAsync(new AdbRunner(async (args, timeout, token) =>
        {
            var output = await RunAsync(args, token, timeout);
            return new AdbRun(output.ExitCode, output.Stdout, output.Stderr);
        }), serial, full, hash, HelperVersion, "com.pelberix.scan",
            null, cancellationToken);
        // These are copied only when the flow returns. If it throws, the values cleared just above
        // stay empty and Trace keeps its old value.
        LastInstallFailure = result.FailureCode;
        LastInstallMethod = result.Method;
        LastInstallRaw = result.Raw;
        LastInstallTrace = result.Trace;
        return result.Installed;
    }

    public async Task<bool> InstallApkAsync(string serial, string apkPath, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        var full = Path.GetFullPath(apkPath);
        // Accepts any existing .apk file, compared case-insensitively, from 64 bytes up to 512 MiB
        // inclusive.
        if (!File.Exists(full) || !full.EndsWith(".apk", StringComparison.OrdinalIgnoreCase))
            return false;
        var info = new FileInfo(full);
        if (info.Length < 64 || info.Length > 512L * 1024 * 1024) return false;
        // -r replaces an installed copy. Success is judged only by "Success" in stdout; the exit
        // code is ignored.
        var result = await RunAsync(["-s", serial, "install", "-r", full], cancellationToken, 180000);
        return result.Stdout.Contains("Success", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<bool> HasScannerAsync(string serial, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        // Requires versionCode at least HelperVersion (16). HasUsableScannerAsync accepts 12 or
        // more, so versions 12 to 15 count as usable but not current.
        var result = await RunAsync(["-s", serial, "shell", "dumpsys", "package", "com.pelberix.scan"], cancellationToken, 15000);
        return HasVersion(result.Stdout, HelperVersion);
    }

    public async Task<bool> HasUsableScannerAsync(string serial, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        var result = await RunAsync(["-s", serial, "shell", "dumpsys", "package", "com.pelberix.scan"], cancellationToken, 15000);
        return HasVersion(result.Stdout, 12);
    }

    /// <summary>
    /// Checks every "versionCode=" occurrence and returns true if any digit run after one parses to
    /// at least the given version. For example, "versionCode=15" is false for 16 and true for 12. A
    /// digit run too large for an int fails TryParse and is skipped. Empty text returns false.
    /// </summary>
    private static bool HasVersion(string text, int version)
    {
        var index = 0;
        while (index < text.Length)
        {
            index = text.IndexOf("versionCode=", index, StringComparison.Ordinal);
            if (index < 0) return false;
            index += "versionCode=".Length;
            var end = index;
            while (end < text.Length && char.IsDigit(text[end])) end++;
            if (end > index && int.TryParse(text[index..end], out var code) && code >= version) return true;
        }
        return false;
    }

    public async Task<bool> InstallBackupAsync(string serial, string apkPath, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        var full = Path.GetFullPath(apkPath);
        // Appends a separator so that a sibling folder whose name only begins with the backup
        // folder's name does not match. The package name is the file name without its extension,
        // and it must be safe and not critical.
        var backup = Path.GetFullPath(Core.Security.PhoneReport.BackupDirectory) + Path.DirectorySeparatorChar;
        var package = Path.GetFileNameWithoutExtension(full);
        if (!full.StartsWith(backup, StringComparison.OrdinalIgnoreCase)
            || !full.EndsWith(".apk", StringComparison.OrdinalIgnoreCase)
            || !Core.Security.PackageGuard.IsSafeName(package)
            || Core.Security.PackageGuard.IsCritical(package))
            return false;
        var result = await RunAsync(["-s", serial, "install", "-r", full],
            cancellationToken, 120000);
        return result.Stdout.Contains("Success", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<bool> SetPackageEnabledAsync(
        string serial, string packageName, string apkPath, bool enabled, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        // PackageGuard.CanUninstall must accept both the package name and its APK path. enabled
        // chooses between pm enable and disable-user for user 0. Success is detected by "new
        // state" in stdout.
        if (!Core.Security.PackageGuard.CanUninstall(packageName, apkPath)) return false;
        var args = enabled
            ? new[] { "-s", serial, "shell", "pm", "enable", packageName }
            : new[] { "-s", serial, "shell", "pm", "disable-user", "--user", "0", packageName };
        var result = await RunAsync([.. args], cancellationToken, 20000);
        return result.Stdout.Contains("new state", StringComparison.OrdinalIgnoreCase);
    }

    // restart=true force-stops first: am start on a Finish()ed-alive activity
    // is a silent no-op, and cleanup dialogs die with the process anyway.
    public async Task StartScanActivityAsync(string serial, CancellationToken cancellationToken, bool restart = false)
    {
        SerialRules.Ensure(serial);
        // The two argument lists differ only in -S, which makes am force-stop the app before
        // starting it. Both pass mode=scan.
        var args = restart
            ? new[] { "-s", serial, "shell", "am", "start", "-S", "-n", "com.pelberix.scan/.ScanActivity", "--es", "mode", "scan" }
            : new[] { "-s", serial, "shell", "am", "start", "-n", "com.pelberix.scan/.ScanActivity", "--es", "mode", "scan" };
        await RunAsync(args, cancellationToken, 20000);
    }

    /// Start only the icon render.
    public async Task StartIconReadAsync(string serial, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        // Starts the same activity with mode=icons and never force-stops it first.
        await RunAsync(["-s", serial, "shell", "am", "start", "-n",
            "com.pelberix.scan/.ScanActivity", "--es", "mode", "icons"],
            cancellationToken, 20000);
    }

    public async Task<string> ReadSecurityStateAsync(string serial, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        // Runs one shell command. Each section is introduced by an "@label" echo and the output
        // ends with "@end", so a caller can split the text by label. Several commands send errors
        // to /dev/null. The exit code is ignored, so stdout is returned even after a failure. The
        // @blocked section lists listed browsers whose POST_NOTIFICATIONS is already denied.
        var result = await RunAsync(["-s", serial, "shell", "echo @patch; getprop ro.build.version.security_patch; echo @sdk; getprop ro.build.version.sdk; echo @boot; getprop ro.boot.verifiedbootstate; echo @crypto; getprop ro.crypto.state; echo @tags; getprop ro.build.tags; echo @su; (which su; ls /system/xbin/su /system/bin/su /sbin/su /su/bin/su) 2>/dev/null; echo @magisk; (pm list packages | grep -i -e magisk -e supersu -e kingroot) 2>/dev/null; echo @dev; settings get global development_settings_enabled; echo @verifier; settings get global package_verifier_enable; echo @proxy; settings get global http_proxy; settings get global global_http_proxy_host; echo @vpn; settings get secure always_on_vpn_app; ls /sys/class/net; echo @apks; (find /sdcard/ -maxdepth 3 -type f -iname '*.apk'; find /sdcard/Android/media/com.whatsapp /sdcard/Android/media/com.whatsapp.w4b -type f -iname '*.apk') 2>/dev/null; echo @listeners; settings get secure enabled_notification_listeners; echo @access; settings get secure enabled_accessibility_services; echo @home; cmd role get-role-holders android.app.role.HOME; echo @sms; cmd role get-role-holders android.app.role.SMS; echo @dialer; cmd role get-role-holders android.app.role.DIALER 2>&1; echo @browser; cmd role get-role-holders android.app.role.BROWSER 2>&1; echo @install; appops query-op REQUEST_INSTALL_PACKAGES allow; echo @blocked; for p in com.android.chrome com.chrome.beta com.sec.android.app.sbrowser com.microsoft.emmx com.opera.browser com.opera.mini.native com.brave.browser com.yandex.browser com.UCMobile.intl com.mi.globalbrowser com.heytap.browser com.vivo.browser com.huawei.browser; do dumpsys package $p 2>/dev/null | grep -q 'POST_NOTIFICATIONS: granted=false' && echo $p; done; echo @end"], cancellationToken, 60000);
        return result.Stdout;
    }

    public async Task<bool> BlockBrowserNotificationsAsync(string serial, string browserPackage, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        // Only packages in DeviceAudit.Browsers are accepted. The revoke command's result is
        // ignored, and success is judged by the text appearing anywhere in the package dump that
        // follows.
        if (!Core.Security.DeviceAudit.Browsers.Contains(browserPackage, StringComparer.Ordinal)) return false;
        await RunAsync(["-s", serial, "shell", "pm", "revoke", browserPackage, "android.permission.POST_NOTIFICATIONS"], cancellationToken, 20000);
        var verify = await RunAsync(["-s", serial, "shell", "dumpsys", "package", browserPackage], cancellationToken, 20000);
        return verify.Stdout.Contains("POST_NOTIFICATIONS: granted=false", StringComparison.Ordinal);
    }

    public async Task<bool> BlockNotificationChannelAsync(
        string serial, string browserPackage, string channelId, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        // The browser must be listed and IsWebChannel must accept the channel id. The id is
        // wrapped in single quotes for the device shell.
        if (!Core.Security.DeviceAudit.Browsers.Contains(browserPackage, StringComparer.Ordinal) ||
            !Core.Security.DeviceAudit.IsWebChannel(channelId)) return false;
        await RunAsync(["-s", serial, "shell", "cmd", "notification", "set_notification_channel_importance",
            browserPackage, "0", "'" + channelId + "'", "0"], cancellationToken, 20000);
        var verify = await RunAsync(["-s", serial, "shell", "dumpsys", "notification"], cancellationToken, 40000);
        // Finds the first mId='<id> entry and looks for mImportance=0 in at most the next 220
        // characters, fewer near the end of the text. When the marker is absent, the method
        // returns true.
        var marker = "mId='" + channelId;
        var index = verify.Stdout.IndexOf(marker, StringComparison.Ordinal);
        return index < 0 || verify.Stdout.Substring(index, Math.Min(220, verify.Stdout.Length - index))
            .Contains("mImportance=0", StringComparison.Ordinal);
    }

    public async Task<bool> RunAllowedFixAsync(string serial, string command, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        // The command must pass DeviceAudit.IsAllowedFix and is sent as a single shell string. A
        // zero exit code is the only success signal.
        if (!Core.Security.DeviceAudit.IsAllowedFix(command)) return false;
        var result = await RunAsync(["-s", serial, "shell", command], cancellationToken, 20000);
        return result.ExitCode == 0;
    }

    public async Task<IReadOnlyList<string>> DeleteApkFilesAsync(
        string serial, IReadOnlyList<string> paths, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        var removed = new List<string>();
        foreach (var path in paths)
        {
            // Skips any path outside /sdcard/, not ending in .apk, containing "..", or containing
            // a quote, newline, carriage return or NUL. The path is placed inside single quotes in
            // the shell string.
            if (!path.StartsWith("/sdcard/", StringComparison.Ordinal)
                || !path.EndsWith(".apk", StringComparison.OrdinalIgnoreCase)
                || path.Contains("..", StringComparison.Ordinal)
                || path.IndexOfAny(['\'', '\n', '\r', '\0']) >= 0)
                continue;
            await RunAsync(["-s", serial, "shell", "rm -f '" + path + "'"], cancellationToken, 20000);
            // The file counts as removed when ls, with errors discarded, prints nothing.
            var check = await RunAsync(["-s", serial, "shell", "ls '" + path + "' 2>/dev/null"], cancellationToken, 20000);
            if (check.Stdout.Trim().Length == 0) removed.Add(path);
        }
        // Returns only the paths confirmed gone, in input order.
        return removed;
    }

    public async Task ShowPhoneStatusAsync(string serial, string mode, string detail,
        int current, int total, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        // "pulse" only touches the beat file and "close" force-stops the scanner. Any mode outside
        // the listed five is ignored.
        if (mode == "pulse") { await TouchOverlayBeatAsync(serial, cancellationToken); return; }
        if (mode == "close")
        {
            await RunAsync(["-s", serial, "shell", "am", "force-stop", "com.pelberix.scan"], cancellationToken, 10000);
            return;
        }
        if (mode is not ("scan" or "clean" or "scan-done" or "clean-done" or "lost")) return;
        await TouchOverlayBeatAsync(serial, cancellationToken);
        // detail flows in an extra, so it is base64'd whole: no word-splitting,
        // no quoting and no renderer can distort a path or a package name.
        var encoded = string.IsNullOrEmpty(detail)
            ? "-"
            : Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(detail));
        // The reorder flag brings an existing StatusActivity forward. Counts are formatted with
        // the invariant culture.
        await RunAsync(["-s", serial, "shell", "am", "start",
            "--activity-reorder-to-front", "-n", "com.pelberix.scan/.StatusActivity",
            "--es", "mode", mode, "--es", "detail64", encoded,
            "--ei", "current", current.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "--ei", "total", total.ToString(System.Globalization.CultureInfo.InvariantCulture)],
            cancellationToken, 10000);
    }

    /// <summary>
    /// run-as runs sh as the scanner's package, so files/scan/beat is relative to the directory
    /// run-as starts in. The inner command is single-quoted so the device shell hands it to sh -c
    /// as one argument.
    /// </summary>
    private async Task TouchOverlayBeatAsync(string serial, CancellationToken cancellationToken) =>
        await RunAsync(["-s", serial, "shell", "run-as", "com.pelberix.scan", "sh", "-c",
            "'mkdir -p files/scan && touch files/scan/beat'"], cancellationToken, 8000);

    /// Reads the scanner's view of its own output. run-as is valid only for
    /// com.pelberix.scan (a debuggable app and a human-controlled device).
    public async Task<string> ReadScanFileAsync(string serial, string relativePath, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        // A path outside the four allowed files returns "" without running adb. A nonzero exit
        // also returns "".
        if (!IsScanFile(relativePath)) return "";
        var result = await RunAsync(["-s", serial, "shell", "run-as", "com.pelberix.scan", "cat", relativePath],
            cancellationToken, 120000);
        return result.ExitCode == 0 ? result.Stdout : "";
    }

    public async Task ClearScanFileAsync(string serial, string relativePath, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        // Uses the same four-file allowlist as reading; any other path returns quietly.
        if (!IsScanFile(relativePath)) return;
        await RunAsync(["-s", serial, "shell", "run-as", "com.pelberix.scan", "rm", "-f", relativePath],
            cancellationToken, 15000);
    }

    /// <summary>
    /// Exact matches only, so these four relative paths are the only scanner files that can be read
    /// or removed.
    /// </summary>
    private static bool IsScanFile(string relativePath) =>
        relativePath is "files/scan/report.json" or "files/scan/facts.json" or "files/scan/yes.txt" or "files/scan/timing.json";

    // cmd package first; pm is kept only as a fallback.
    public async Task<PackageRemoval> RemoveUserPackageAsync(string serial, string packageName, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        // An unsafe or blocked name returns a result with every flag false and no message.
        if (!Core.Security.PackageGuard.IsSafeName(packageName) || Core.Security.PackageGuard.IsBlocked(packageName))
            return new PackageRemoval(false, false, false, "");
        // The app is stopped before uninstalling. The stop's exit code becomes the first result
        // field, and the second field is always false here.
        var stop = await RunAsync(["-s", serial, "shell", "am", "force-stop", packageName], cancellationToken, 15000);
        var result = await RunAsync(["-s", serial, "shell", "cmd", "package", "uninstall", "--user", "0", packageName], cancellationToken, 20000);
        // pm uninstall runs only when cmd package's stdout lacks "Success". The result of the last
        // attempt decides.
        if (!Succeeded(result))
            result = await RunAsync(["-s", serial, "shell", "pm", "uninstall", "--user", "0", packageName], cancellationToken, 20000);
        var removed = Succeeded(result);
        return new PackageRemoval(stop.ExitCode == 0, false, removed, removed ? "" : Brief(result));
    }

    private static string Brief(ProcessResult result)
    {
        // Prefers stdout and falls back to stderr. Line breaks become spaces and the text is cut
        // to 90 characters for a one-line message.
        var text = string.IsNullOrWhiteSpace(result.Stdout) ? result.Stderr : result.Stdout;
        text = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return text.Length > 90 ? text[..90] : text;
    }

    // grep -m1 stops at the first hit, so a heavily-matching DEX still
    // answers quickly.
    public async Task<IReadOnlyList<string>> ReadDexMarkersAsync(
        string serial, string remoteApkPath, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        // The APK path must be both a user app path and a path PackageGuard lists.
        if (!Core.Security.PackageGuard.IsUserAppPath(remoteApkPath) ||
            !Core.Security.PackageGuard.IsListedPath(remoteApkPath)) return [];
        var size = await RunAsync(["-s", serial, "shell", "stat", "-c", "%s", remoteApkPath], cancellationToken, 15000);
        // Rejects output that cannot be parsed, a size of zero, or more than 64 MiB (64L << 20 =
        // 67,108,864 bytes). The exit code is not checked; error text simply fails to parse.
        if (!long.TryParse(size.Stdout.Trim(), out var apkBytes) || apkBytes <= 0 || apkBytes > 64L << 20)
            return [];
        string[] markers =
        [
            "airpush", "leadbolt"
        ];
        var found = new List<string>();
        foreach (var marker in markers)
        {
            // -a reads binary as text, -F matches the marker literally and -q prints nothing. Only
            // exit code 0, meaning a match, adds the marker.
            var result = await RunAsync(["-s", serial, "shell", "grep", "-a", "-m", "1",
                "-F", "-q", marker, remoteApkPath], cancellationToken, 20000);
            if (result.ExitCode == 0) found.Add(marker);
        }
        return found;
    }

    private static bool Succeeded(ProcessResult result) =>
        result.Stdout.Contains("Success", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The gate is static, so the limit of three concurrent adb runs through RunAsync is shared by
    /// all AdbClient instances.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(3);

    private async Task<ProcessResult> RunAsync(
        IReadOnlyList<string> args, CancellationToken cancellationToken, int timeoutMs)
    {
        // Throws when adb cannot be located, before waiting on the gate.
        var exe = tools.FindAdb() ?? throw new InvalidOperationException("adb.exe was not found.");
        // The wait sits outside try, so a cancelled wait never releases a slot it did not take.
        await Gate.WaitAsync(cancellationToken);
        try
        {
            // The diagnostics timer is keyed by the argument list and covers the whole process
            // run.
            using (AdbDiagnostics.Time(AdbDiagnostics.Key(args)))
                return await ProcessRunner.RunAsync(exe, args, cancellationToken, timeoutMs);
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// These hold the latest InstallPackageAsync outcome on this instance and are overwritten by
    /// each later call.
    /// </summary>
    public string LastInstallFailure { get; private set; } = "";
    public string LastInstallMethod { get; private set; } = "";
    public string LastInstallRaw { get; private set; } = "";
    public string LastInstallTrace { get; private set; } = "";
    /// <summary>
    /// HelperVersion is passed to the install flow and is the minimum versionCode HasScannerAsync
    /// accepts.
    /// </summary>
    public const int HelperVersion = 16;
}
