/*
 * Feeds literal dump text or plain values into PelbeRix.Core readers and rule mappers and checks
 * the parsed result, with no device involved. The readers cover package-list lines, the package
 * dump, usage-stats events, the overlay probe, the sectioned security state with browser
 * notification channels, licence verdict codes, the phone's JSON report, filter keys and SDK
 * strings. Usage and State are shared constants. Each test fills State's {patch} placeholder
 * itself and passes a fixed today, so patch ages do not move with the clock.
 */
using PelbeRix.Core;
using PelbeRix.Core.Detection;
using PelbeRix.Core.Licensing;
using PelbeRix.Core.Security;

namespace Security.Tests.Core;

public class ReaderRuleTests
{
    [Theory]
    [InlineData("package:/data/app/~~Ab==/com.x-Q==/base.apk=com.x.app", true, "com.x.app", "/data/app/~~Ab==/com.x-Q==/base.apk")]
    [InlineData("package:/data/app/x/base.apk=", false, "", "")]
    [InlineData("package:com.x.app", false, "", "")]
    [InlineData("/data/app/x/base.apk=com.x.app", false, "", "")]
    [InlineData("package:/data/app/x/base.apk=com.x;rm -rf", false, "", "")]
    public void PackageLines_ParseOnlyWellFormedEntries(string line, bool ok, string name, string path)
    {
        Assert.Equal(ok, PackageGuard.TryParse(line, out var parsedName, out var parsedPath));
        Assert.Equal((name, path), (parsedName, parsedPath));
    }

    [Fact]
    public void PackageDump_ReadsOnlyThePackagesSection_AndComponentActions()
    {
        // Above the Packages section, the resolver table lists com.bad.app under the accessibility
        // action. The hidden system packages section below repeats com.good.app with another
        // version and installer.
        const string dump = """
            Service Resolver Table:
              Non-Data Actions:
                  android.accessibilityservice.AccessibilityService:
                    1a2b com.bad.app/.Access filter 3c4d
                      Action: "android.accessibilityservice.AccessibilityService"
              Schemes:
                  http:
                    5a6b com.good.app/.Web filter 7c8d

            Packages:
              Package [com.bad.app] (5e6f):
                labelRes=0x0 nonLocalizedLabel=Hızlı Temizleyici icon=0x7f08 banner=0x0
                versionName=2.0 beta
                requested permissions:
                  android.permission.SYSTEM_ALERT_WINDOW
                  android.permission.READ_SMS: restricted=true
                install permissions:
                  android.permission.RECEIVE_BOOT_COMPLETED: granted=true
              Package [com.good.app] (9c0d):
                labelRes=0x7f12 nonLocalizedLabel=null icon=0x0 banner=0x0
                installerPackageName=com.android.vending

            Hidden system packages:
              Package [com.good.app] (3a4b):
                versionName=0.1
                installerPackageName=null
            """;
        var installed = SecurityEngine.ReadInstalled(dump);
        // A package without an installer line gets "" as its installer. The version keeps its
        // space.
        Assert.Equal(("", "2.0 beta"), (installed["com.bad.app"].Installer, installed["com.bad.app"].Version));
        // The null version shows the hidden section's entry for com.good.app is not read.
        Assert.Equal(("com.android.vending", null), (installed["com.good.app"].Installer, installed["com.good.app"].Version));
        // Only a nonLocalizedLabel other than "null" yields a label.
        Assert.Equal(new Dictionary<string, string> { ["com.bad.app"] = "Hızlı Temizleyici" }, PackageGuard.ReadLabels(dump));
        var bad = PackageGuard.ReadBehaviors(dump)["com.bad.app"];
        // BOOT is only granted as an install permission, not requested: the requested list decides.
        Assert.Equal((true, true, false, false), (bad.Accessibility, bad.Overlay, bad.BootStart, bad.DeviceAdmin));
        Assert.False(PackageGuard.ReadBehaviors(dump)["com.good.app"].Accessibility);
        // Only "package:" lines with a name are kept; error text and an empty name are dropped.
        Assert.Equal(["com.android.settings"], PackageGuard.ParsePackageNames(["package:com.android.settings", "Error: x", "package:"]));
    }

    private const string Usage = """
        user=0
         Last 24 hour events (timeRange="2026-12-13 08:00:00, 2026-12-13 10:00:00")
            time="2026-12-13 09:00:00" type=ACTIVITY_RESUMED package=com.android.launcher3 taskRootPackage=com.android.launcher3
            time="2026-12-13 09:00:05" type=ACTIVITY_RESUMED package=com.chat taskRootPackage=com.chat
            time="2026-12-13 09:01:00" type=ACTIVITY_RESUMED package=com.ad taskRootPackage=com.ad
            time="2026-12-13 09:01:09" type=ACTIVITY_RESUMED package=com.chat taskRootPackage=com.chat
            time="2026-12-13 09:02:00" type=ACTIVITY_RESUMED package=com.ad taskRootPackage=com.ad
            time="2026-12-13 09:02:09" type=ACTIVITY_RESUMED package=com.chat taskRootPackage=com.chat
            time="2026-12-13 09:03:00" type=NOTIFICATION_INTERRUPTION package=com.ad channelId=x
            time="2026-12-13 09:03:20" type=ACTIVITY_RESUMED package=com.ad taskRootPackage=com.ad
            time="2026-12-13 09:04:00" type=ACTIVITY_RESUMED package=com.share taskRootPackage=com.ad
            time="2026-12-13 09:05:00" type=KEYGUARD_SHOWN package=android
            time="2026-12-13 09:06:00" type=ACTIVITY_RESUMED package=com.ad taskRootPackage=com.ad
            time="bad" type=ACTIVITY_RESUMED
         In-memory daily stats
            time="2026-12-13 09:07:00" type=ACTIVITY_RESUMED package=com.ad taskRootPackage=com.ad
        """;

    [Fact]
    public void UsageEvents_CountOpeningsOverAnotherApp_AndLeaveUserCausedOnesBenign()
    {
        var ads = AdEvidence.Read(Usage);
        // Two pop-ups over com.chat; the notification and lock-screen openings are benign; the
        // returns to com.chat and the screen com.ad opened in its own task are not openings.
        var ad = ads["com.ad"].Summary!;
        // Both qualified events are the com.ad resumes that follow com.chat in the foreground. The
        // two benign ones follow the notification interruption and the keyguard. com.chat is the
        // only host.
        Assert.Equal((2, 2, 1), (ad.QualifiedEvents, ad.BenignEvents, ad.DistinctHosts));
        Assert.Equal((0, 1), (ads["com.chat"].Summary!.QualifiedEvents, ads["com.chat"].Summary!.BenignEvents));
        // com.share has no summary because it resumed inside com.ad's task.
        Assert.Null(ads["com.share"].Summary);
        var coverage = AdEvidence.Coverage(Usage);
        // Nine is the count of ACTIVITY_RESUMED lines with a valid time before the daily-stats
        // header, spread over four packages. The "bad" line and the in-memory line are not
        // counted.
        Assert.Equal((9, 4, true), (coverage.Events, coverage.Packages, coverage.HasTaskRoot));
        Assert.Null(AdEvidence.PopupGapFor(coverage, hasTaskRoot: true));
        // The popup attribution gap appears only when task roots are unavailable.
        Assert.Equal(AnalysisGapCode.PopupAttributionLimited, AdEvidence.PopupGapFor(coverage, hasTaskRoot: false)!.Code);
    }

    [Fact]
    public void EmptyUsageHistory_IsNotMeasured_AndLeavesNoPopupGapOfItsOwn()
    {
        // The section headers are present but there are no event lines.
        var coverage = AdEvidence.Coverage("user=0\n Last 24 hour events (timeRange=\"x\")\n In-memory daily stats\n");
        Assert.False(coverage.HasEvents);
        Assert.Empty(AdEvidence.Read(""));
        Assert.Null(AdEvidence.PopupGapFor(coverage, hasTaskRoot: false));
    }

    [Fact]
    public void OverlayProbe_KeepsRefusalsOfTheLastDay()
    {
        const string probe = """
            @com.a
            SYSTEM_ALERT_WINDOW: default; rejectTime=+2h3m4s5ms ago
            @com.b
            Uid mode: SYSTEM_ALERT_WINDOW: default
            SYSTEM_ALERT_WINDOW: deny; rejectTime=+2d1h ago
            @com.c
            No operations.
            @com.d
            SYSTEM_ALERT_WINDOW: ignore
              null=[
                Reject: [top-s]2026-12-13 09:00:00.000 (-5m10s)
              ]
            """;
        // com.c has no operations and is left out. Keys are sorted before comparing.
        var ops = OverlayAttempts.Parse(probe);
        Assert.Equal(["com.a", "com.b", "com.d"], ops.Keys.Order());
        // com.a's rejection is two hours old and com.d's log entry five minutes old, both within
        // the last day. com.b's is two days old, so it is not recent.
        Assert.Equal((true, false, true), (ops["com.a"].RecentlyRejected, ops["com.b"].RecentlyRejected, ops["com.d"].RecentlyRejected));
    }

    private const string State = """
        @patch
        {patch}
        @boot
        green
        @su
        @magisk
        @dev
        0
        @verifier
        1
        @proxy
        10.0.0.9:8080
        null
        @vpn
        null
        wlan0
        @apks
        /sdcard/Download/free.apk
        @listeners
        com.trusted/.L:com.spy/.L
        @access
        null
        @home
        com.android.launcher3
        @sms
        com.spy
        @dialer
        Unknown command: get-role-holders
        @install
        @blocked
        com.brave.browser
        @end
        """;

    /// <summary>
    /// Channels from two browsers plus one from com.other.app, followed by posted notification
    /// records.
    /// </summary>
    private const string Notifications = """
          AppSettings: com.android.chrome (10123) importance=DEFAULT
            NotificationChannel{mId='web:https://ads.example', mName=ads.example, mImportance=4, mDeleted=false}
            NotificationChannel{mId='web:https://muted.example', mName=muted.example, mImportance=0, mDeleted=false}
          AppSettings: com.brave.browser (10200) importance=DEFAULT
            NotificationChannel{mId='web:https://push.example', mName=push.example, mImportance=3}
          AppSettings: com.other.app (10300)
            NotificationChannel{mId='web:https://not-a-browser.example', mImportance=3}
            NotificationRecord(0x1: pkg=com.android.chrome Notification(channel=web:https://ads.example shortcut=null))
            NotificationRecord(0x2: pkg=com.brave.browser Notification(channel=web:https://push.example shortcut=null))
        """;

    [Theory]
    [InlineData("2026-11-01", CheckState.Clean)]
    [InlineData("2026-06-01", CheckState.Warn)]
    [InlineData("2025-06-01", CheckState.Blocked)]
    [InlineData("", CheckState.Unknown)]
    public void SecurityPatch_AgesAgainstToday(string patch, CheckState expected)
    {
        var report = DeviceAudit.Parse(State.Replace("{patch}", patch), "", new HashSet<string>(), new DateTime(2026, 12, 13));
        Assert.Equal(expected, report.Checks.Single(check => check.Key == "patch").State);
    }

    [Fact]
    public void DeviceAudit_FlagsUntrustedApps_OffersOnlyAllowedFixes_AndSilencesBlockedBrowsers()
    {
        var trusted = new HashSet<string> { "com.trusted", "com.android.launcher3" };
        var report = DeviceAudit.Parse(State.Replace("{patch}", "2026-12-01"), Notifications, trusted, new DateTime(2026, 12, 13));
        var checks = report.Checks.ToDictionary(check => check.Key);
        Assert.Equal(CheckState.Blocked, checks["proxy"].State);
        // A set proxy is Blocked and offers three fix commands.
        Assert.Equal(3, checks["proxy"].Fix.Count);
        // Every fix any check offers must pass IsAllowedFix.
        Assert.All(report.Checks.SelectMany(check => check.Fix), fix => Assert.True(DeviceAudit.IsAllowedFix(fix)));
        // com.trusted is in the trusted set and com.spy is not, so only com.spy is reported. It
        // gets a warning with no fix.
        Assert.Equal(("com.spy", CheckState.Warn, false), (checks["listeners"].Value, checks["listeners"].State, checks["listeners"].CanFix));
        Assert.Equal(CheckState.Warn, checks["sms"].State);
        // Home is held by a trusted launcher. A dialer error line and empty su and magisk sections
        // do not raise a warning.
        Assert.Equal((CheckState.Clean, CheckState.Clean, CheckState.Clean), (checks["home"].State, checks["dialer"].State, checks["root"].State));
        Assert.Equal(["/sdcard/Download/free.apk"], report.ApkFiles);
        // Sites only from browsers; the muted one is inactive; brave's notifications are off.
        Assert.Equal(["https://ads.example", "https://muted.example", "https://push.example"], report.Sites.Select(site => site.Origin));
        Assert.Equal([true, false, true], report.Sites.Select(site => site.Active));
        // The muted channel has importance 0, so it is inactive. com.other.app's channel is absent
        // because only browsers supply sites.
        Assert.Equal([true, false, true], report.Sites.Select(site => site.Spam));
        // The push site is spam and active but is not listed, because its browser appears in the
        // @blocked section.
        Assert.Equal(["https://ads.example"], report.ActiveSpam.Select(site => site.Origin));
        Assert.True(report.ActiveSpam[0].CanBlock);
        // Host drops the scheme, the port and the path.
        Assert.Equal("ads.example", DeviceAudit.Host("https://ads.example:8443/x"));
    }

    [Theory]
    [InlineData(true, "valid", ActivationState.Activated, "ok")]
    [InlineData(false, "not_activated", ActivationState.NeedsActivation, "info")]
    [InlineData(false, "license_not_found", ActivationState.Rejected, "bad")]
    [InlineData(false, "license_expired", ActivationState.Expired, "bad")]
    [InlineData(false, "device_not_found", ActivationState.Revoked, "bad")]
    [InlineData(false, "device_limit", ActivationState.DeviceLimitReached, "warn")]
    [InlineData(false, "rate_limited", ActivationState.RateLimited, "warn")]
    [InlineData(false, "needs_online", ActivationState.ServerUnreachable, "warn")]
    [InlineData(false, "something_new", ActivationState.Failed, "bad")]
    public void LicenceVerdictCodes_MapToWindowStates(bool allowed, string code, ActivationState state, string tone)
    {
        var view = ActivationStatus.FromVerdict(allowed, code, null);
        // An unrecognised code maps to Failed with a "bad" tone.
        Assert.Equal((state, tone, code, allowed), (view.State, view.Tone, view.Code, view.IsSuccess));
        Assert.NotEmpty(view.Message);
        // A server message is trimmed and replaces the default text.
        Assert.Equal("Sunucu iletisi", ActivationStatus.FromVerdict(false, code, " Sunucu iletisi ").Message);
    }

    [Fact]
    public void LicenceSummary_ShowsDaysLeftOrLifetime()
    {
        var now = new DateTimeOffset(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);
        var items = ActivationStatus.SummaryItems("Pro", now.AddDays(9.5), 2, now);
        Assert.Equal(["Plan", "Geçerlilik", "Bilgisayar sınırı"], items.Select(item => item.Label));
        // 9.5 days left is shown as 10 days.
        Assert.EndsWith("10 gün kaldı", items[1].Value);
        // A null plan and limit leave only the validity item. A far-off expiry shows the lifetime
        // text.
        Assert.Equal("Ömür boyu", ActivationStatus.SummaryItems(null, new DateTimeOffset(2126, 1, 1, 0, 0, 0, TimeSpan.Zero), null, now).Single().Value);
    }

    [Fact]
    public void PhoneReport_MissingOrPartial_IsNull_AndNamelessAppsAreDropped()
    {
        Assert.Null(PhoneReport.Read(""));
        // Truncated JSON gives null rather than a partial list.
        Assert.Null(PhoneReport.Read("{\"apps\":[{\"packageName\":\"com.a\""));
        var apps = PhoneReport.Read("{\"apps\":[{\"packageName\":\"com.a\",\"installer\":null,\"installerKnown\":true},{\"label\":\"x\"}]}")!;
        // The entry without packageName is dropped, and a null installer becomes "".
        Assert.Equal(("com.a", "", true), (apps.Single().PackageName, apps[0].Installer, apps[0].InstallerKnown));
    }

    [Theory]
    [InlineData(" Threat ", "threat")]
    [InlineData("bogus", "all")]
    public void FilterKeys_Normalize(string? key, string expected) => Assert.Equal(expected, ResultFilter.Normalize(key));

    [Fact]
    public void AndroidVersion_DecidesTaskRootAndCapability()
    {
        var unknown = AndroidSupport.For(AndroidSupport.ParseSdk("abc"));
        // A non-numeric SDK parses as 0, with no task root and Unknown capability.
        Assert.Equal((0, false, Capability.Unknown), (unknown.Sdk, unknown.HasTaskRoot, unknown.Behavior));
        var q = AndroidSupport.For(AndroidSupport.ParseSdk(" 29 "));
        // Surrounding spaces are trimmed; SDK 29 gives release "10" with task roots. 28 has none.
        Assert.Equal(("10", true, Capability.Supported), (q.Release, q.HasTaskRoot, q.Behavior));
        Assert.False(AndroidSupport.For(28).HasTaskRoot);
    }
}
