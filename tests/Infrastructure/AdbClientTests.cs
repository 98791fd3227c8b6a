/*
 * Checks AdbClient and FastbootClient end to end against the fake Phone. Its Tools locator is
 * handed to each client, Dir holds files the tests create, and OnPhone maps a device path to a
 * local file. xUnit builds a new instance per test, so each test gets its own Phone, which Dispose
 * releases. The tests read state, move files, change settings and packages, and install the
 * helper. They also check that invalid serials or requests are refused before any tool lookup,
 * counted by CountingLocator.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using PelbeRix.Core.Abstractions;
using PelbeRix.Core.Models;
using PelbeRix.Infrastructure.Adb;
using PelbeRix.Infrastructure.Fastboot;
using static Security.Tests.Phone;

namespace Security.Tests.Infrastructure;

public sealed class AdbClientTests : IDisposable
{
    /// <summary>
    /// These device paths of two installed APKs serve both as adb arguments and, through OnPhone,
    /// as a way to read the same bytes locally.
    /// </summary>
    private const string WhatsApp = "/data/app/~~w5oTJoBIsUhSAVEqTErtfQ==/com.whatsapp-B2QaWzIRXLzORRk6g13SRQ==/base.apk";
    private const string Cleaner = "/data/app/~~PfVnTrljv4wBIYyC0fsPXg==/com.cleaner.boost.fast--7hgrF4zgAq759bAY-Il6w==/base.apk";
    private readonly Phone _phone = new();
    private readonly IAdbClient _adb;
    private readonly CancellationToken _token = CancellationToken.None;

    public AdbClientTests() => _adb = new AdbClient(_phone.Tools);

    public void Dispose() => _phone.Dispose();

    /// <summary>An APK as the fake phone reads it: a zip with a plain-text manifest.</summary>
    private string Apk(string name, string package, int version)
    {
        // The APK lands under the phone's directory, and any subfolder in the name is created, as
        // the old/ copy in the downgrade test needs.
        var path = Path.Combine(_phone.Dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        using var writer = new StreamWriter(archive.CreateEntry("AndroidManifest.xml").Open());
        // The install test varies the package and versionCode written here: version 17 installs,
        // and a later 12 is refused as a downgrade.
        writer.Write($"""<manifest xmlns:android="http://schemas.android.com/apk/res/android" package="{package}" android:versionCode="{version}" android:versionName="1.{version}"><application android:label="Tarayıcı" android:debuggable="true"/></manifest>""");
        return path;
    }

    [Fact]
    public async Task ReadsThePhone()
    {
        Assert.Equal([new AdbListedDevice(Serial, AdbState.Device)], await _adb.ListDevicesAsync(_token));
        Assert.Equal("SM-A525F", (await _adb.GetPropertiesAsync(Serial, _token))["ro.product.model"]);
        Assert.Equal(["352938114762151", "352939114762159"], await _adb.ReadImeisAsync(Serial, _token));
        Assert.Contains("level:", await _adb.ReadBatteryAsync(Serial, _token));
        Assert.Contains("@com.cleaner.boost.fast\nSYSTEM_ALERT_WINDOW: default", await _adb.ReadProbeAsync(Serial, "overlay", _token));
        Assert.Equal(4, (await _adb.ListThirdPartyPackagesAsync(Serial, _token)).Count(line => line.StartsWith("package:/data/app/")));
        Assert.Contains("package:com.android.systemui", await _adb.ListSystemPackagesAsync(Serial, _token));
        Assert.Contains("package:com.whatsapp", await _adb.ListAllPackagesRawAsync(Serial, _token));
        Assert.Contains("mCurrentFocus=", await _adb.ReadWindowFocusAsync(Serial, _token));
        Assert.Contains("Package [com.whatsapp]", await _adb.ReadPackageCatalogAsync(Serial, _token));
        Assert.Contains("mId='web:https://news-prize.example", await _adb.ReadDumpAsync(Serial, "notification", _token));
        var security = await _adb.ReadSecurityStateAsync(Serial, _token);
        // The security state is sectioned text, with each '@name' line followed by its value
        // lines. The asserts therefore match a header together with its value.
        Assert.Contains("@patch\n2023-01-01\n@sdk\n33\n", security);
        Assert.Contains("@dev\n1\n@verifier\n0\n", security);
        Assert.Contains("@apks\n/sdcard/Download/update.apk\n", security);
        Assert.True(await _adb.HasScannerAsync(Serial, _token) && await _adb.HasUsableScannerAsync(Serial, _token));
        var bytes = File.ReadAllBytes(_phone.OnPhone(WhatsApp));
        // The remote digest must equal the lowercase hex SHA-256 of the same bytes hashed locally,
        // and the remote size must equal their length.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes)), await _adb.ReadRemoteSha256Async(Serial, WhatsApp, _token));
        Assert.Equal(bytes.Length, await _adb.ReadRemoteSizeAsync(Serial, WhatsApp, _token));
        Assert.Equal(["airpush"], await _adb.ReadDexMarkersAsync(Serial, Cleaner, _token));
        Assert.Empty(await _adb.ReadDexMarkersAsync(Serial, WhatsApp, _token));
        // A shell jar must exist in the output Assets folder before labels are read. The test
        // writes a two-byte file there and deletes it afterward.
        var jar = Path.Combine(AppContext.BaseDirectory, "Assets", "PelbeRixShell.jar");
        Directory.CreateDirectory(Path.GetDirectoryName(jar)!);
        File.WriteAllBytes(jar, [0x50, 0x4B]);
        // The duplicate, the name with a space and the package that isn't installed all collapse
        // to a single label result.
        var labels = await _adb.ReadShellLabelsAsync(Serial, ["com.whatsapp", "com.whatsapp", "bad name", "com.none.here"], _token);
        File.Delete(jar);
        Assert.Equal(("com.whatsapp", "WhatsApp", "2.23.14.71"), labels.Select(app => (app.Package, app.Label, app.Version)).Single());
        Assert.False(File.Exists(_phone.OnPhone("/data/local/tmp/PelbeRixShell.jar")));
    }

    [Fact]
    public async Task MovesFilesBetweenPhoneAndComputer()
    {
        var local = Path.Combine(_phone.Dir, "pulled", "base.apk");
        Assert.True(await _adb.PullFileAsync(Serial, WhatsApp, local, _token));
        Assert.Equal(File.ReadAllBytes(_phone.OnPhone(WhatsApp)), File.ReadAllBytes(local));
        // A failed pull leaves no file behind, not even an older one.
        Assert.False(await _adb.PullFileAsync(Serial, "/data/app/gone/base.apk", local, _token));
        Assert.False(File.Exists(local));

        var shot = Path.Combine(_phone.Dir, "shots", "screen.png");
        await _adb.CaptureScreenAsync(Serial, shot, _token);
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(shot)[..4]);

        // Deletion returns the paths it removed, and the security state's APK section no longer
        // lists the file.
        Assert.Equal(["/sdcard/Download/update.apk"],
            await _adb.DeleteApkFilesAsync(Serial, ["/sdcard/Download/update.apk"], _token));
        Assert.DoesNotContain("update.apk", await _adb.ReadSecurityStateAsync(Serial, _token));
    }

    [Fact]
    public async Task ChangesThePhone()
    {
        // The first removal succeeds. The second reports not-removed with the package manager's
        // failure text.
        Assert.Equal(new PackageRemoval(true, false, true, ""), await _adb.RemoveUserPackageAsync(Serial, "com.cleaner.boost.fast", _token));
        var again = await _adb.RemoveUserPackageAsync(Serial, "com.cleaner.boost.fast", _token);
        Assert.Equal((false, "Failure [not installed for 0]"), (again.Removed, again.Message));

        // Disabling shows as enabled=3 in the package catalog, and re-enabling must succeed too.
        Assert.True(await _adb.SetPackageEnabledAsync(Serial, "com.whatsapp", WhatsApp, false, _token));
        Assert.Contains("enabled=3", await _adb.ReadPackageCatalogAsync(Serial, _token));
        Assert.True(await _adb.SetPackageEnabledAsync(Serial, "com.whatsapp", WhatsApp, true, _token));

        // Blocking a browser's notifications puts the package in the @blocked section of the
        // security state.
        Assert.True(await _adb.BlockBrowserNotificationsAsync(Serial, "com.android.chrome", _token));
        Assert.Contains("@blocked\ncom.android.chrome\n@end", await _adb.ReadSecurityStateAsync(Serial, _token));
        // A channel id with its creation time: the ';' must reach the device shell inside quotes.
        var dump = Path.Combine(_phone.Dir, "phone", "dumpsys", "notification.txt");
        // The test rewrites the fake's notification dump so the channel id carries a ';' suffix
        // before it is blocked.
        File.WriteAllText(dump, File.ReadAllText(dump).Replace("news-prize.example'", "news-prize.example;1683052011000'"));
        Assert.True(await _adb.BlockNotificationChannelAsync(Serial, "com.android.chrome", "web:https://news-prize.example;1683052011000", _token));
        // The pattern requires mImportance=0 in the same record as the channel id, since no '}'
        // may sit between them.
        Assert.Matches(@"mId='web:https://news-prize\.example;1683052011000'[^}]*mImportance=0,",
            await _adb.ReadDumpAsync(Serial, "notification", _token));

        Assert.True(await _adb.RunAllowedFixAsync(Serial, "settings put global development_settings_enabled 0", _token));
        Assert.Contains("@dev\n0\n", await _adb.ReadSecurityStateAsync(Serial, _token));

        await _adb.NudgeAsync();
        await _adb.RebootAsync(Serial, AdbRebootTarget.Recovery);
        Assert.Equal(AdbState.Recovery, (await _adb.ListDevicesAsync(_token)).Single().State);
    }

    [Fact]
    public async Task InstallsAndRunsTheHelper()
    {
        // The helper package saved under another file name is refused with APK_MISSING, while the
        // same package as PelbeRixScan.apk installs.
        Assert.False(await _adb.InstallPackageAsync(Serial, Apk("Other.apk", "com.pelberix.scan", 17), _token));
        Assert.Equal("APK_MISSING", _adb.LastInstallFailure);
        // The first install goes through adb install and leaves a trace with a sha256 entry.
        Assert.True(await _adb.InstallPackageAsync(Serial, Apk("PelbeRixScan.apk", "com.pelberix.scan", 17), _token));
        Assert.Equal(("", "adb-install"), (_adb.LastInstallFailure, _adb.LastInstallMethod));
        Assert.Contains("sha256:", _adb.LastInstallTrace);
        // A lower versionCode from the old folder fails as a downgrade, reported from the pm
        // install path.
        Assert.False(await _adb.InstallPackageAsync(Serial, Apk(Path.Combine("old", "PelbeRixScan.apk"), "com.pelberix.scan", 12), _token));
        Assert.Equal(("INSTALL_FAILED_VERSION_DOWNGRADE", "pm-install"), (_adb.LastInstallFailure, _adb.LastInstallMethod));
        // InstallApkAsync installs an arbitrary APK, which then shows in the package list and in
        // the next scan report.
        Assert.True(await _adb.InstallApkAsync(Serial, Apk("browser.apk", "com.brave.browser", 3), _token));
        Assert.Contains("package:com.brave.browser", await _adb.ListAllPackagesRawAsync(Serial, _token));

        // Restarting the scan activity rewrites report.json to include the package installed
        // above. Clearing the file makes the next read return an empty string.
        await _adb.StartScanActivityAsync(Serial, _token, restart: true);
        Assert.Contains("\"packageName\": \"com.brave.browser\"", await _adb.ReadScanFileAsync(Serial, "files/scan/report.json", _token));
        await _adb.ClearScanFileAsync(Serial, "files/scan/report.json", _token);
        Assert.Equal("", await _adb.ReadScanFileAsync(Serial, "files/scan/report.json", _token));
        await _adb.StartIconReadAsync(Serial, _token);
        await _adb.ShowPhoneStatusAsync(Serial, "scan", "com.whatsapp", 1, 3, _token);
        Assert.True(File.Exists(_phone.OnPhone("/data/data/com.pelberix.scan/files/scan/beat")));
    }

    [Fact]
    public async Task FastbootSeesThePhoneInTheBootloader()
    {
        var fastboot = new FastbootClient(_phone.Tools);
        // Fastboot sees nothing while the phone is in normal mode. After an adb reboot to the
        // bootloader it lists the serial, and a fastboot reboot to system returns the phone to
        // adb's Device state.
        Assert.Empty(await fastboot.ListDevicesAsync(_token));
        await _adb.RebootAsync(Serial, AdbRebootTarget.Bootloader);
        Assert.Equal([new FastbootListedDevice(Serial, "fastboot")], await fastboot.ListDevicesAsync(_token));
        Assert.Contains("(bootloader) product:a52q", await fastboot.GetVariablesRawAsync(Serial, _token));
        await fastboot.RebootAsync(Serial, FastbootRebootTarget.System, _token);
        Assert.Equal(AdbState.Device, (await _adb.ListDevicesAsync(_token)).Single().State);
    }

    [Theory]
    [InlineData("")]
    [InlineData("-d")]
    [InlineData("R58N1;reboot")]
    public async Task UnsafeSerialStartsNoProcess(string serial)
    {
        // The counting locator wraps the fake adb path, so any call that got as far as a tool
        // lookup would raise Calls.
        var tools = new CountingLocator(_phone.Tools.FindAdb());
        IAdbClient adb = new AdbClient(tools);
        Func<Task>[] calls = [() => adb.GetPropertiesAsync(serial, _token), () => adb.RebootAsync(serial),
            () => adb.PullFileAsync(serial, WhatsApp, Path.Combine(_phone.Dir, "x.apk"), _token),
            () => adb.RunAllowedFixAsync(serial, "settings put global package_verifier_enable 1", _token),
            () => new FastbootClient(tools).GetVariablesRawAsync(serial, _token)];
        // Every call, the fastboot one included, must throw ArgumentException for an empty serial,
        // a leading '-' or a ';'.
        foreach (var call in calls) await Assert.ThrowsAsync<ArgumentException>(call);
        // Zero lookups shows the serial was rejected before any process could start.
        Assert.Equal(0, tools.Calls);
    }

    [Fact]
    public async Task UnsafeRequestsStartNoProcess()
    {
        var tools = new CountingLocator(_phone.Tools.FindAdb());
        IAdbClient adb = new AdbClient(tools);
        // Refused reads return their empty value instead of throwing. These include a path with a
        // space, a size read on an /sdcard path, a '..' pull and a DEX read on a system APK.
        Assert.Null(await adb.ReadRemoteSha256Async(Serial, "/data/app/x y/base.apk", _token));
        Assert.Null(await adb.ReadRemoteSizeAsync(Serial, "/sdcard/a.apk", _token));
        Assert.False(await adb.PullFileAsync(Serial, "/data/app/../../etc/x.apk", Path.Combine(_phone.Dir, "x.apk"), _token));
        Assert.Empty(await adb.ReadDexMarkersAsync(Serial, "/system/app/Chrome/Chrome.apk", _token));
        // Deletion refuses a /data/app path, a '..' path and a quoted name, returning no deleted
        // paths.
        Assert.Empty(await adb.DeleteApkFilesAsync(Serial, ["/data/app/x/base.apk", "/sdcard/../data/x.apk", "/sdcard/it's.apk"], _token));
        Assert.Equal("", await adb.ReadScanFileAsync(Serial, "files/scan/../../x", _token));
        Assert.Empty(await adb.ReadShellLabelsAsync(Serial, ["bad name", "x;reboot"], _token));
        Assert.False(await adb.InstallBackupAsync(Serial, Path.Combine(_phone.Dir, "com.whatsapp.apk"), _token));
        Assert.False(await adb.InstallPackageAsync(Serial, Path.Combine(_phone.Dir, "PelbeRixScan.apk"), _token));
        // Package changes are refused for the system UI package and, on the next line, for the
        // scanner's own package, which gets an all-false result.
        Assert.False(await adb.SetPackageEnabledAsync(Serial, "com.android.systemui", WhatsApp, false, _token));
        Assert.Equal(new PackageRemoval(false, false, false, ""), await adb.RemoveUserPackageAsync(Serial, "com.pelberix.scan", _token));
        // A settings command outside the allow-list, a non-browser package and a channel id with a
        // space are all refused.
        Assert.False(await adb.RunAllowedFixAsync(Serial, "settings put global adb_enabled 0", _token));
        Assert.False(await adb.BlockBrowserNotificationsAsync(Serial, "com.whatsapp", _token));
        Assert.False(await adb.BlockNotificationChannelAsync(Serial, "com.android.chrome", "web:https://a.example;1 0", _token));
        // Dump and probe names outside their fixed sets throw ArgumentOutOfRangeException rather
        // than returning a value.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => adb.ReadDumpAsync(Serial, "activity", _token));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => adb.ReadProbeAsync(Serial, "reboot", _token));
        Assert.Equal(0, tools.Calls);
    }

    [Fact]
    public async Task FailuresOfAMissingDeviceSurface()
    {
        const string gone = "R58N00000000";
        // A missing device surfaces adb's own message from a properties read.
        Assert.Equal($"adb: device '{gone}' not found",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => _adb.GetPropertiesAsync(gone, _token))).Message);
        // IMEI, raw package and scanner reads turn the failure into empty, null or false. The
        // package list and the screen capture throw instead.
        Assert.Empty(await _adb.ReadImeisAsync(gone, _token));
        Assert.Null(await _adb.ListAllPackagesRawAsync(gone, _token));
        Assert.False(await _adb.HasScannerAsync(gone, _token));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _adb.ListThirdPartyPackagesAsync(gone, _token));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _adb.CaptureScreenAsync(gone, Path.Combine(_phone.Dir, "s.png"), _token));
    }
}

/// <summary>
/// A locator that counts lookups, to show a refused call never reached the point of starting adb.
/// </summary>
public sealed class CountingLocator(string? adb) : IToolLocator
{
    /// <summary>
    /// This public field is incremented by both lookups, so a test can assert zero.
    /// </summary>
    public int Calls;
    public string? FindAdb() { Calls++; return adb; }
    /// <summary>
    /// Fastboot lookups are counted too but return null, so a refused fastboot call is still caught
    /// by the count.
    /// </summary>
    public string? FindFastboot() { Calls++; return null; }
}
