/*
 * Drives the full scan against the fake phone. adb lists the third-party packages and reads the
 * package catalog, the usage-stats dump and the scanner's JSON report. Each listed app then gets
 * facts merged from those sources, a trust assessment with an empty context, and a verdict keyed
 * by package name. The assertions expect one app at ScanLevel.Clean, one adware app flagged as PUA
 * from its behavior, and one catalog threat that removal may select on its own.
 */
using PelbeRix.Core.Security;
using PelbeRix.Infrastructure.Adb;

namespace Security.Tests.Core;

public sealed class VerdictPhoneTests
{
    [Fact]
    public async Task FakePhoneAppsGetAThreatAReviewAndACleanVerdict()
    {
        using var fake = new Phone();
        var adb = new AdbClient(fake.Tools);
        const string serial = Phone.Serial;

        var lines = await adb.ListThirdPartyPackagesAsync(serial, default);
        var catalog = await adb.ReadPackageCatalogAsync(serial, default);
        var installed = SecurityEngine.ReadInstalled(catalog);
        var behaviors = PackageGuard.ReadBehaviors(catalog);
        var ads = AdEvidence.Read(await adb.ReadDumpAsync(serial, "usagestats", default));
        // The '!' expects the fake report to parse, and ToDictionary throws if a package appears
        // twice in it.
        var phone = PhoneReport.Read(await adb.ReadScanFileAsync(serial, "files/scan/report.json", default))!
            .ToDictionary(app => app.PackageName);
        var verdicts = new Dictionary<string, SecurityVerdict>();
        foreach (var line in lines)
        {
            // Unparsed lines and the scanner's own package get no verdict.
            if (!PackageGuard.TryParse(line, out var name, out var path) || name == "com.pelberix.scan") continue;
            phone.TryGetValue(name, out var app);
            // An installer the report marks as known wins, then the catalog's installer, then an
            // empty string.
            var installer = app?.InstallerKnown == true ? app.Installer : installed.GetValueOrDefault(name)?.Installer ?? "";
            // FromPlayStore is true only when the catalog names the Play Store installer. It is
            // false when either source names some other installer, and null when neither names
            // one, which leaves the origin unknown.
            var facts = new SecurityFacts(name, app?.ApkPath ?? path)
            {
                Certificate = app?.Certificate,
                Sha256 = ApkDigest.First(app?.Sha256),
                FromPlayStore = installed.GetValueOrDefault(name)?.Installer == "com.android.vending" ? true : installer.Length > 0 ? false : null,
                Phone = app,
                Behavior = behaviors.GetValueOrDefault(name),
                Install = installed.GetValueOrDefault(name),
                Ads = ads.GetValueOrDefault(name),
            };
            verdicts[name] = SecurityEngine.Evaluate(facts, TrustPolicy.Assess(facts, new TrustContext(), false));
        }

        Assert.Equal("2026.10.r10.7", ThreatCatalog.Current.Version);
        Assert.Equal((ScanLevel.Clean, "Temiz"), (verdicts["com.whatsapp"].Level, verdicts["com.whatsapp"].Badge));
        var adware = verdicts["com.cleaner.boost.fast"];
        Assert.Equal((ScanLevel.Warn, DetectionClass.Pua, DetectionBasis.Behavior), (adware.Level, adware.Decision!.Class, adware.Decision.Basis));
        var threat = verdicts["com.system.update.service"];
        Assert.Equal((ScanLevel.Threat, "Tehdit", DetectionBasis.Catalog), (threat.Level, threat.Badge, threat.Decision!.Basis));
        Assert.True(RemovalPolicy.IsAutoSelectable(threat.Decision));
    }
}
