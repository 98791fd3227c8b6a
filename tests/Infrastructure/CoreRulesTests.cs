/*
 * Checks parsing and rule code without a device. It covers device, property and fastboot listings,
 * the IMEI parcel, text formats, package-list failures, uninstall and notification allow-lists,
 * pull completeness and diagnostic keys. It also drives the helper install flow through a scripted
 * AdbRunner.
 */
using PelbeRix.Core.Detection;
using PelbeRix.Core.Diagnostics;
using PelbeRix.Core.Models;
using PelbeRix.Core.Operations;
using PelbeRix.Core.Parsing;
using PelbeRix.Core.Security;

namespace Security.Tests.Infrastructure;

public sealed class CoreRulesTests
{
    [Fact]
    public void DeviceAndPropertyParsersSkipOddLines()
    {
        // The daemon banner, the header and blank lines are skipped, CRLF endings are handled, and
        // 'no permissions' maps to Unknown.
        var devices = AdbPropertyParser.ParseDevices(
            "* daemon not running; starting now at tcp:5037\r\nList of devices attached\r\nR58M1\tdevice\r\n" +
            "192.168.1.5:5555\tunauthorized\r\nemulator-5554\tno permissions\r\n\r\n");
        Assert.Equal([new("R58M1", AdbState.Device), new("192.168.1.5:5555", AdbState.Unauthorized),
            new("emulator-5554", AdbState.Unknown)], devices);
        foreach (var device in devices) SerialRules.Ensure(device.Serial);

        var props = AdbPropertyParser.Parse("[ro.product.model]: [SM-A515F]\r\n[ro.empty]: []\ngarbage\n[half]: [x\n[ro.product.model]: [B]\n");
        // The later duplicate key wins, empty brackets give an empty value, and lines without a
        // closing bracket are dropped.
        Assert.Equal(new Dictionary<string, string> { ["ro.product.model"] = "B", ["ro.empty"] = "" }, props);

        Assert.Equal([new("ABC", "fastboot"), new("DEF", "fastbootd")],
            FastbootVariableParser.ParseDevices("< waiting for any device >\nABC\tfastboot\r\n\nDEF\t fastbootd \n"));
    }

    /// <summary>
    /// The {0} placeholder is the parcel's status word, filled in per row by string.Format.
    /// </summary>
    private const string ImeiDump = "Result: Parcel(\n" +
        "  0x00000000: {0} 0000000f 00350033 00340035 '........3.5.5.4.'\n" +
        "  0x00000010: 00300039 00360030 00340030 00300031 '9.0.0.6.0.4.1.0.'\n" +
        "  0x00000020: 00300032 00000031                   '2.0.1...        ')\n";

    [Theory]
    [InlineData("00000000", "355490060410201")]
    [InlineData("ffffffec", null)]
    public void ImeiParcelDecodesOnlyASuccessfulParcel(string status, string? imei)
    {
        // Only the first row's status yields the IMEI. A too-short parcel or a missing service
        // yields none.
        Assert.Equal(imei is null ? [] : [imei], ImeiParcel.Read(string.Format(ImeiDump, status)));
        Assert.Empty(ImeiParcel.Read("Result: Parcel(00000000 ffffffff   '........')"));
        Assert.Empty(ImeiParcel.Read("service: not found"));
    }

    [Fact]
    public void TextParsersReadTheirFormats()
    {
        // Fields are tab-separated and blank fields become null. Lines without tabs or with an
        // invalid package name are dropped.
        Assert.Equal([new ShellAppInfo("com.a.b", "Ab", "1.2", "iVBOR"), new ShellAppInfo("com.c.d", null, null, null)],
            ShellLabelParser.Parse("com.a.b\tAb\t1.2\tiVBOR\r\nnot a line\ncom.c.d\t \t\n;rm -rf\tx\n"));
        // A leading '- ' and a missing space after the colon are accepted, and an empty name is
        // dropped.
        Assert.Equal(["preloader", "boot"], ScatterParser.PartitionNames("partition_name: preloader\n- partition_name:boot\npartition_name:\n"));
        // Comments, an empty key and lines without '=' are dropped. Spaces around '=' are trimmed,
        // and the later duplicate wins.
        Assert.Equal(new Dictionary<string, string> { ["ro.a"] = "1", ["ro.b"] = "" },
            BuildPropParser.Parse("# c\nro.a = 1\nro.b=\n=x\nnoeq\nro.a=2\n"));
        // The HOME_CSC prefix is told apart from CSC, and case and backslash paths don't matter. A
        // name with no known role gives null.
        Assert.Equal(["HOME_CSC", "CSC", "AP", null], new[] { "x/HOME_CSC_OXM.tar.md5", @"d\csc_OXM.tar", "AP_A515F.tar.md5", "APX.tar" }
            .Select(SamsungPackageNames.Role));
        Assert.Empty(PublicModels.ReadCsv(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv")));
    }

    [Fact]
    public void PackageListFailsOnlyWithoutOutput()
    {
        // A nonzero exit is tolerated when package lines were printed. Junk lines are dropped and
        // CRLF is trimmed.
        Assert.Equal(["package:/data/app/a/base.apk=com.a.b"], PackageListParser.Parse(1, "junk\npackage:/data/app/a/base.apk=com.a.b\r\n", "warn"));
        // With only blank output, stderr becomes the exception message without its trailing
        // newline.
        Assert.Equal("cmd: Can't find service: package",
            Assert.Throws<InvalidOperationException>(() => PackageListParser.Parse(255, " ", "cmd: Can't find service: package\n")).Message);
    }

    [Theory]
    [InlineData("com.whatsapp", "/data/app/~~x==/com.whatsapp-1/base.apk", true)]
    [InlineData("com.android.systemui", "/data/app/x/base.apk", false)]
    [InlineData("com.pelberix.scan", "/data/app/x/base.apk", false)]
    [InlineData("com.a.b", "/system/app/B/B.apk", false)]
    [InlineData("com.a.b", "/data/app/../x/base.apk", false)]
    [InlineData("com.a;reboot", "/data/app/x/base.apk", false)]
    public void OnlySafeUserAppsCanBeUninstalled(string package, string path, bool allowed)
    {
        // Uninstall needs a valid package name, a /data/app path without '..', and neither the
        // system UI nor the scanner's own package.
        Assert.Equal(allowed, PackageGuard.CanUninstall(package, path));
    }

    [Fact]
    public void ChannelsAndFixesAreWhitelisted()
    {
        // A web channel id accepts a port and a numeric suffix after ';'. It rejects a trailing
        // newline or non-numeric text after the ';'.
        Assert.True(DeviceAudit.IsWebChannel("web:http://news.example:8080;1683052011000"));
        Assert.False(DeviceAudit.IsWebChannel("web:https://a.com;1\n"));
        Assert.False(DeviceAudit.IsWebChannel("web:https://a.com;reboot"));
        Assert.True(DeviceAudit.IsAllowedFix("settings put global package_verifier_enable 1"));
        Assert.False(DeviceAudit.IsAllowedFix("settings put global package_verifier_enable 1; reboot"));
    }

    [Theory]
    [InlineData(0, "x: 1 file pulled, 0 skipped. 9.1 MB/s (4096 bytes in 0.001s)", 4096, true)]
    [InlineData(0, "x: 1 file pulled, 0 skipped. 9.1 MB/s (4096 bytes in 0.001s)", 1000, false)]
    [InlineData(0, "adb: error: failed to copy 'x' to 'y': remote read failed", 10, false)]
    [InlineData(0, "", 0, false)]
    public void PullIsCompleteOnlyWhenWhole(int exit, string output, long length, bool complete)
    {
        // Completeness needs exit 0, a pulled-file report and a byte count equal to the local
        // length, so 4096 against 1000 fails.
        Assert.Equal(complete, ApkPull.IsComplete(exit, output, length));
    }

    [Theory]
    [InlineData("-s|R58M1|shell|dumpsys|package|com.pelberix.scan", "shell dumpsys package")]
    [InlineData("-s|R58M1|pull|/data/app/x/base.apk|/tmp/y", "pull")]
    [InlineData("-s|R58M1|shell|rm -f '/sdcard/a.apk'", "shell rm")]
    public void DiagnosticsKeyDropsSerialAndArguments(string command, string key)
    {
        var args = command.Split('|');
        // The key drops '-s' with the serial and drops paths and arguments. It keeps 'shell' with
        // the leading command words seen in these rows.
        Assert.Equal(key, AdbDiagnostics.Key(args));
        using (AdbDiagnostics.Time(key)) { }
        Assert.Contains(key + " ×", AdbDiagnostics.Format(100));
    }

    /// <summary>
    /// Each adb call is answered by its argument array, where index 2 is the command after '-s
    /// serial'. adb install exits 0 with the given text, and pm install exits 1 with the same text.
    /// dumpsys returns the given output, and sha256sum prints the given digest before the path.
    /// </summary>
    private static AdbRunner Runner(string install, string dumpsys, string sha) => new((args, _, _) => Task.FromResult(args switch
    {
        [_, _, "install", ..] => new AdbRun(0, install, ""),
        [_, _, "push", ..] => new AdbRun(0, "1 file pushed", ""),
        [_, _, "shell", "pm", "install", ..] => new AdbRun(1, install, ""),
        [_, _, "shell", "dumpsys", ..] => new AdbRun(0, dumpsys, ""),
        [_, _, "shell", "pm", "path", ..] => new AdbRun(0, "package:/data/app/x/base.apk\n", ""),
        [_, _, "shell", "sha256sum", ..] => new AdbRun(0, sha + "  /data/app/x/base.apk\n", ""),
        _ => new AdbRun(0, "", "")
    }));

    [Theory]
    [InlineData("Success", "versionCode=16 minSdk=24", "ab12", "", "adb-install")]
    [InlineData("Failure [INSTALL_FAILED_UPDATE_INCOMPATIBLE: sig]", "", "", "INSTALL_FAILED_UPDATE_INCOMPATIBLE", "pm-install")]
    [InlineData("Success", "", "ab12", "NOT_INSTALLED", "adb-install")]
    [InlineData("Success", "versionCode=12\nversionCode=15", "ab12", "VERSION_LOW", "adb-install")]
    [InlineData("Success", "versionCode=17", "ffff", "HASH_MISMATCH", "adb-install")]
    public async Task HelperInstallReportsEachFailure(string install, string dumpsys, string sha, string code, string method)
    {
        // The flow is given digest AB12 and minimum version 16. Success needs dumpsys to show
        // versionCode 16 or more and the remote digest to match regardless of case.
        var result = await HelperInstallFlow.InstallAsync(Runner(install, dumpsys, sha), "R58M1", "PelbeRixScan.apk", "AB12", 16,
            "com.pelberix.scan", null, CancellationToken.None);
        // A Failure line yields its bracketed code from the pm install path, and empty dumpsys
        // gives NOT_INSTALLED. Versions 12 and 15, both under 16, give VERSION_LOW, and digest
        // ffff gives HASH_MISMATCH.
        Assert.Equal((code.Length == 0, code, method), (result.Installed, result.FailureCode, result.Method));
        Assert.Contains(install.Split(' ')[0], result.Raw);
    }
}
