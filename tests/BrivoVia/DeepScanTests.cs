/*
 * Exercises DeepScan against a file placed on the Phone fixture at Remote, using an AdbClient
 * built on the fixture's tools and a pull folder under it. OnPhoneAsync must place the file before
 * AnalyzeAsync calls AnalyzeRemoteAsync. DeepScan.Gates is the state shared across calls; the
 * tests read its Abort token and its LowPriorityBytes tally. ApkAnalysisCache lets a second call
 * reuse the first call's report. Merge, MergeRuntime, Layers and WithGap are checked directly on
 * verdicts built by Clean. One test changes the static ReconnectWait and then sets it back.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using BrivoVia;
using PelbeRix.Core.Security;
using PelbeRix.Infrastructure.Adb;
using PelbeRix.Scan.Core.BrivoVia;
using PelbeRix.Scan.Core.BrivoVia.Engine;
using static Security.Tests.Phone;

namespace Security.Tests.App;

/// <summary>DeepScan as InspectDeepAsync runs it, against stubs/adb's phone kept in a temp folder.</summary>
public sealed class DeepScanTests : IDisposable
{
    /// <summary>
    /// A path laid out like an installed app's base.apk, shared by every test here.
    /// </summary>
    private const string Remote = "/data/app/~~t1==/com.example.made-1==/base.apk";
    private readonly Phone _phone = new();
    private readonly AdbClient _adb;
    private readonly string _apks;

    public DeepScanTests()
    {
        _adb = new AdbClient(_phone.Tools);
        // The pull folder lies inside the fixture's folder, so the fixture's Dispose covers it.
        _apks = Directory.CreateDirectory(Path.Combine(_phone.Dir, "apk")).FullName;
    }

    public void Dispose() => _phone.Dispose();

    /// <summary>
    /// Builds a verdict from only the package name and path, under a trust basis that defaults to
    /// None.
    /// </summary>
    private static SecurityVerdict Clean(TrustBasis trust = TrustBasis.None) =>
        SecurityEngine.Evaluate(new SecurityFacts("com.example.made", Remote), new TrustAssessment(trust));

    // Puts a file on the phone at Remote: the APK the test makes, or a sparse file of a given size.
    private async Task<byte[]?> OnPhoneAsync(long size = 0)
    {
        await _adb.ListDevicesAsync(default);
        var file = _phone.OnPhone(Remote);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // With a size, SetLength makes a file of that length with no zip content, and null is
        // returned. The size tests need only the length on the phone.
        if (size > 0)
        {
            using var sparse = File.Create(file);
            sparse.SetLength(size);
            return null;
        }
        // Otherwise a minimal zip: a manifest entry and a classes.dex holding just the DEX magic
        // header.
        using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
        {
            using (var manifest = new StreamWriter(zip.CreateEntry("AndroidManifest.xml").Open()))
                manifest.Write("<manifest package=\"com.example.made\" android:versionCode=\"1\" />");
            using var dex = zip.CreateEntry("classes.dex").Open();
            dex.Write("dex\n035\0"u8);
        }
        // The exact bytes are returned so the test can hash them itself.
        return File.ReadAllBytes(file);
    }

    /// <summary>
    /// Fixes the package, Remote and the Clean verdict. It also passes an empty string and no
    /// cancellation, so each test only chooses gates, cache, serial and a known digest.
    /// </summary>
    private Task<(SecurityVerdict Verdict, bool Analyzed, string Sha256, PelbeRix.Core.Diagnostics.ApkTiming? Timing)> AnalyzeAsync(
        DeepScan.Gates gates, ApkAnalysisCache cache, string serial = Serial, string? knownSha256 = null) =>
        DeepScan.AnalyzeRemoteAsync(_adb, serial, "com.example.made", Remote, Clean(), _apks, "", cache, gates, default, knownSha256);

    [Fact]
    public async Task PulledApkComesBackWithItsOwnDigestAndSaysNoDexAnalysisRan_ThenFromTheCache()
    {
        var apk = await OnPhoneAsync();
        using var gates = new DeepScan.Gates();
        var cache = new ApkAnalysisCache(Path.Combine(_phone.Dir, "cache"));

        var (verdict, analyzed, sha256, timing) = await AnalyzeAsync(gates, cache);

        // The reported digest is the lowercase hex SHA-256 of the very bytes placed on the phone.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(apk!)), sha256);
        Assert.True(analyzed && timing!.Pulled && timing.Analyzed);
        var gap = Assert.Single(verdict.Decision!.Gaps);
        // The APK yields one gap, NotAnalyzed, with the engine's NoDexAnalysis detail. The level
        // stays Clean, but the decision is flagged as limited.
        Assert.Equal((AnalysisGapCode.NotAnalyzed, BrivoViaEngine.NoDexAnalysis), (gap.Code, gap.Detail));
        Assert.Equal(ScanLevel.Clean, verdict.Level);
        Assert.True(verdict.Decision.LimitedAnalysis);
        // No pulled copy is left behind in the pull folder.
        Assert.Empty(Directory.GetFiles(_apks));

        // The same APK again is not pulled: its cached report is applied to the row's verdict of now,
        // whose ad evidence stays beside the APK's gap and digest.
        var ads = SecurityEngine.Evaluate(Core.VerdictRulesTests.App("com.example.made", ads: 3, path: Remote), new TrustAssessment(TrustBasis.None));
        // No knownSha256 is passed and the input verdict now carries three ad events.
        var again = await DeepScan.AnalyzeRemoteAsync(_adb, Serial, "com.example.made", Remote, ads, _apks, "", cache, gates, default);
        Assert.True(again.Analyzed && again.Timing!.FromCache && !again.Timing.Pulled);
        Assert.Equal((sha256, gap.Detail), (again.Sha256, again.Verdict.Decision!.Gaps.Single().Detail));
        // Suspicious comes from the new verdict's ad evidence, not from the cached report.
        Assert.Equal(ScanLevel.Suspicious, again.Verdict.Level);
        Assert.Equal(ads.Decision!.Evidence, again.Verdict.Decision.Evidence);
    }

    [Fact]
    public async Task DeviceMissingAfterTheWaitAbortsTheScanWithAPullGap()
    {
        var wait = DeepScan.ReconnectWait;
        // A zero wait means the absent device is not waited for. The saved value is restored after
        // the call.
        DeepScan.ReconnectWait = TimeSpan.Zero;
        using var gates = new DeepScan.Gates();

        // A serial the fixture does not list, so the device is missing.
        var (verdict, analyzed, _, _) = await AnalyzeAsync(gates, new ApkAnalysisCache(_phone.Dir), "R58N99ZZZZZ");
        DeepScan.ReconnectWait = wait;

        Assert.False(analyzed);
        // The shared Abort token is cancelled, which the other APKs using the same Gates can see.
        Assert.True(gates.Abort.IsCancellationRequested);
        Assert.Equal(AnalysisGapCode.PullFailed, verdict.Decision!.Gaps.Single().Code);
    }

    [Theory]
    [InlineData(DeepScan.MaxBytes + 1, 0, AnalysisGapCode.ApkTooLargeToScan)]
    [InlineData(DeepScan.LowPriorityLargeBytes + 1, DeepScan.LowPriorityBudgetBytes - DeepScan.LowPriorityLargeBytes, AnalysisGapCode.NotAnalyzed)]
    public async Task SizeOnThePhoneLeavesAnApkUnpulled(long size, long spent, AnalysisGapCode code)
    {
        await OnPhoneAsync(size);
        using var gates = new DeepScan.Gates { LowPriorityBytes = spent };

        // A 64-character hex value is passed as the known digest.
        var (verdict, analyzed, _, timing) = await AnalyzeAsync(gates, new ApkAnalysisCache(_phone.Dir), knownSha256: new string('a', 64));

        Assert.False(analyzed || timing!.Pulled);
        Assert.True(timing.Skipped);
        var gap = verdict.Decision!.Gaps.Single();
        Assert.Equal((code, false), (gap.Code, gap.Blocking));
        // A skipped APK does not add its size to the low-priority tally.
        Assert.Equal(spent, gates.LowPriorityBytes);
    }

    [Theory]
    [InlineData(10, AnalysisGapCode.UnsupportedFormat)]
    [InlineData(DeepScan.MaxBytes + 1, AnalysisGapCode.BundleOrObbOutOfScope)]
    public async Task TooSmallOrTooLargeFileNeverReachesTheEngine(long size, AnalysisGapCode code)
    {
        var file = Path.Combine(_apks, "x.apk");
        using (var stream = File.Create(file)) stream.SetLength(size);

        // InspectAsync works on a local file. A 10-byte file gives UnsupportedFormat, and one over
        // MaxBytes gives BundleOrObbOutOfScope.
        var verdict = await DeepScan.InspectAsync(file, "com.example.made", Clean(), default);

        Assert.Equal(code, verdict.Decision!.Gaps.Single().Code);
    }

    /// <summary>
    /// Detection is true exactly when a category is given. The id "fg" becomes a runtime signal;
    /// every other id becomes a static one.
    /// </summary>
    private static CorrelationReport Report(string category, params string[] ids) => new()
    {
        PackageName = "com.example.made", Detection = category.Length > 0, Category = category, Summary = "özet",
        Signals = [.. ids.Select(id => new CorrelationSignal(id, id == "fg" ? "runtime" : "static", "ayrıntı " + id))],
    };

    [Theory]
    [InlineData("dropper", new[] { "embedded_dex" }, ScanLevel.Critical, true)]
    [InlineData("dropper", new[] { "aggressive_ad_sdk" }, ScanLevel.Suspicious, false)] // a weak signal counts, the category does not
    [InlineData("adware_candidate", new string[0], ScanLevel.Clean, false)]        // a Detection flag alone is not enough
    public void MergeCountsTheCategoryOnlyWithStrongSignals(string category, string[] ids, ScanLevel level, bool categoryEvidence)
    {
        var current = Clean();
        var merged = DeepScan.Merge(current, Report(category, ids));
        Assert.Equal(level, merged.Level);
        Assert.Equal(categoryEvidence, merged.Decision!.Evidence.Any(item => item.RuleId == "SV-ST-CATEGORY"));
        // With no signals, Merge hands back the very same verdict object.
        if (ids.Length == 0) Assert.Same(current, merged);
    }

    [Theory]
    [InlineData(TrustBasis.None, true)]
    [InlineData(TrustBasis.SystemImage, false)]
    [InlineData(TrustBasis.PlatformSigned, false)]
    public void CorrelatedAdwareIsNeverAddedToASystemOrPlatformApp(TrustBasis trust, bool added)
    {
        var merged = DeepScan.Merge(Clean(trust), Report("", "correlated_adware_profile"));
        // The correlated-adware evidence is added only under TrustBasis.None, not for system-image
        // or platform-signed apps.
        Assert.Equal(added ? ["SV-AD-CORRELATED"] : [], merged.Decision!.Evidence.Select(item => item.RuleId));
    }

    [Fact]
    public void MergeRuntimeFoldsLiveSignalsIntoOneAdEvidence()
    {
        var current = Clean();
        // A report without signals leaves the Decision object untouched.
        Assert.Same(current.Decision, DeepScan.MergeRuntime(current, Report("")).Decision);
        var merged = DeepScan.MergeRuntime(current, Report("", "fg", "fg"));
        var evidence = merged.Decision!.Evidence.Single();
        // Two "fg" signals fold into a single evidence item of moderate strength.
        Assert.Equal(("SV-RT-ADWARE-CORRELATED", EvidenceStrength.Moderate), (evidence.RuleId, evidence.Strength));
        Assert.NotEqual(ScanLevel.Clean, merged.Level);
    }

    [Theory]
    [InlineData(false, "Temiz", "Katalog")]
    [InlineData(true, "Gömülü DEX kodu", "Katalog · DEX · YARA · Dropper")]
    [InlineData(false, "gizli dex yükleme", "Katalog · Dropper")]
    public void LayersNameTheDropperOnlyForEmbeddedOrHiddenDex(bool deep, string title, string layers)
    {
        var verdict = Clean() with { Signals = [new SecuritySignal(title, "")] };
        // The deep flag together with the signal titles picks the layers. With deep and the
        // embedded-DEX title, DEX, YARA and Dropper are added. Without deep, the hidden-dex title
        // adds only Dropper.
        Assert.Equal(layers, DeepScan.Layers(verdict, deep));
    }

    [Fact]
    public void WithGapUpgradesALegacyVerdictFirst()
    {
        // A verdict built with a null Decision.
        var legacy = new SecurityVerdict(ScanLevel.Suspicious, "Şüpheli", "Eski", "Eski karar", [], null);
        var decision = DeepScan.WithGap(legacy, AnalysisGapCode.Timeout, "süre doldu").Decision!;
        // WithGap first gives the legacy verdict a decision with one SV-LEGACY evidence, then
        // attaches the Timeout gap. That gap is blocking and counts as an APK analysis failure.
        Assert.Equal("SV-LEGACY", decision.Evidence.Single().RuleId);
        var gap = decision.Gaps.Single();
        Assert.True(gap.Blocking && gap.IsApkAnalysisFailure);
    }
}
