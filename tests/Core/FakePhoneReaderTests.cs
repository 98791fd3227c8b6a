/*
 * Reads each data set the scan uses from the Phone fixture through AdbClient and parses it with
 * the matching PelbeRix.Core reader. The data sets are the third-party and system package lists,
 * the package catalog dump, usage stats, the overlay probe, the security state with the
 * notification dump, and the report file the scan activity writes on the phone. The system package
 * names read early become the trusted set for DeviceAudit. The verifier check is parsed, its first
 * fix is run, and the state is read again. So the steps depend on running in this order.
 */
using PelbeRix.Core.Security;
using PelbeRix.Infrastructure.Adb;
using static Security.Tests.Phone;

namespace Security.Tests.Core;

/// <summary>The scan's reads of the fake phone (stubs/adb) through 001's AdbClient and the PelbeRix.Core readers.</summary>
public sealed class FakePhoneReaderTests : IDisposable
{
    private readonly Phone _phone = new();
    private readonly AdbClient _adb;

    public FakePhoneReaderTests() => _adb = new AdbClient(_phone.Tools);

    public void Dispose() => _phone.Dispose();

    [Fact]
    public async Task ScanReads_GiveThePhonesApps_Installers_Behaviour_AdEvidence_Checks_AndSites()
    {
        var none = CancellationToken.None;
        var lines = await _adb.ListThirdPartyPackagesAsync(Serial, none);
        // Lines that fail TryParse turn into null, and the next assertions require that none do.
        var user = lines.Select(line => PackageGuard.TryParse(line, out var name, out _) ? name : null).ToList();
        Assert.Contains("com.cleaner.boost.fast", user);
        Assert.DoesNotContain(null, user);
        // These names serve as the trusted set for the audit below.
        var system = PackageGuard.ParsePackageNames(await _adb.ListSystemPackagesAsync(Serial, none));
        Assert.Contains("com.sec.android.app.launcher", system);
        Assert.DoesNotContain("com.whatsapp", system);

        var catalog = await _adb.ReadPackageCatalogAsync(Serial, none);
        var installed = SecurityEngine.ReadInstalled(catalog);
        Assert.Equal("com.android.vending", installed["com.whatsapp"].Installer);
        Assert.Equal(("com.google.android.packageinstaller", "5.8.2"), (installed["com.system.update.service"].Installer, installed["com.cleaner.boost.fast"].Version));
        var behaviors = PackageGuard.ReadBehaviors(catalog);
        var sideloaded = behaviors["com.system.update.service"];
        // The sideloaded update service shows all four risky behaviours at once.
        Assert.True(sideloaded.Accessibility && sideloaded.DeviceAdmin && sideloaded.InstallPackages && sideloaded.BootStart);
        Assert.True(behaviors["com.cleaner.boost.fast"].Overlay);
        Assert.False(behaviors["com.whatsapp"].Overlay || behaviors["com.whatsapp"].Accessibility);

        var usage = await _adb.ReadDumpAsync(Serial, "usagestats", none);
        var ads = AdEvidence.Read(usage);
        Assert.True(ads["com.cleaner.boost.fast"].Summary!.QualifiedEvents > 0);
        // Summary may be null for an app with no events, so a missing summary counts as zero.
        Assert.Equal(0, ads["com.whatsapp"].Summary?.QualifiedEvents ?? 0);
        Assert.True(AdEvidence.Coverage(usage).HasEvents);

        var overlay = OverlayAttempts.Parse(await _adb.ReadProbeAsync(Serial, "overlay", none));
        Assert.True(overlay["com.cleaner.boost.fast"].RecentlyRejected);
        Assert.False(overlay.ContainsKey("com.whatsapp"));

        var report = DeviceAudit.Parse(await _adb.ReadSecurityStateAsync(Serial, none),
            await _adb.ReadDumpAsync(Serial, "notification", none), system, DateTime.Today);
        var checks = report.Checks.ToDictionary(check => check.Key);
        Assert.Equal(CheckState.Blocked, checks["patch"].State);
        Assert.Equal(CheckState.Blocked, checks["access"].State);
        Assert.Equal("com.system.update.service", checks["install"].Value);
        Assert.True(checks["verifier"].CanFix && checks["dev"].CanFix);
        Assert.Equal(CheckState.Clean, checks["sms"].State);
        // Sites keep the order in which the notification dump lists them.
        Assert.Equal(["https://news-prize.example", "https://daily-deals.example"], report.Sites.Select(site => site.Origin));
        Assert.Equal(["https://news-prize.example"], report.ActiveSpam.Select(site => site.Origin));
        Assert.Equal(["/sdcard/Download/update.apk"], report.ApkFiles);

        // A fix from the report goes through AdbClient's allowed list and changes what the phone reports.
        Assert.True(await _adb.RunAllowedFixAsync(Serial, checks["verifier"].Fix[0], none));
        // An empty notification dump is enough because only the checks are read again.
        var after = DeviceAudit.Parse(await _adb.ReadSecurityStateAsync(Serial, none), "", system, DateTime.Today);
        Assert.Equal(CheckState.Clean, after.Checks.Single(check => check.Key == "verifier").State);

        // The scan activity is restarted so it writes the report file, which is then read from the
        // app's files path.
        await _adb.StartScanActivityAsync(Serial, none, restart: true);
        var apps = PhoneReport.Read(await _adb.ReadScanFileAsync(Serial, "files/scan/report.json", none))!;
        var whatsapp = apps.Single(app => app.PackageName == "com.whatsapp");
        Assert.True(whatsapp.InstallerKnown);
        Assert.Equal("com.android.vending", whatsapp.Installer);
        Assert.False(string.IsNullOrEmpty(whatsapp.Label));
    }
}
