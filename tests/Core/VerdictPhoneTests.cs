using PelbeRix.Core.Abstractions;
using PelbeRix.Core.Security;
using PelbeRix.Infrastructure.Adb;

namespace Security.Tests.Core;

public sealed class VerdictPhoneTests
{
    private sealed class Locator(string adb) : IToolLocator
    {
        public string? FindAdb() => adb;
        public string? FindFastboot() => null;
    }

    [Fact]
    public async Task FakePhoneAppsGetAThreatAReviewAndACleanVerdict()
    {
        var dir = Directory.CreateTempSubdirectory("verdict-phone").FullName;
        try
        {
            // A phone of its own: the stub keeps its state in FAKE_PHONE_DIR, set only for this adb.
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "Security.slnx"))) root = root.Parent!;
            var wrapper = Path.Combine(dir, "adb");
            File.WriteAllText(wrapper, $"#!/bin/sh\nFAKE_PHONE_DIR='{dir}/phone' exec '{root.FullName}/stubs/adb/adb' \"$@\"\n");
            File.SetUnixFileMode(wrapper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var adb = new AdbClient(new Locator(wrapper));
            const string serial = "R58N12ABCDE";

            var lines = await adb.ListThirdPartyPackagesAsync(serial, default);
            var catalog = await adb.ReadPackageCatalogAsync(serial, default);
            var installed = SecurityEngine.ReadInstalled(catalog);
            var behaviors = PackageGuard.ReadBehaviors(catalog);
            var ads = AdEvidence.Read(await adb.ReadDumpAsync(serial, "usagestats", default));
            var phone = PhoneReport.Read(await adb.ReadScanFileAsync(serial, "files/scan/report.json", default))!
                .ToDictionary(app => app.PackageName);
            var verdicts = new Dictionary<string, SecurityVerdict>();
            foreach (var line in lines)
            {
                if (!PackageGuard.TryParse(line, out var name, out var path) || name == "com.pelberix.scan") continue;
                phone.TryGetValue(name, out var app);
                var installer = app?.InstallerKnown == true ? app.Installer : installed.GetValueOrDefault(name)?.Installer ?? "";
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
        finally { Directory.Delete(dir, true); }
    }
}
