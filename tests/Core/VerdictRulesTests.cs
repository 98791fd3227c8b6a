/*
 * Exercises the verdict rules one at a time on hand-built facts: catalog matching, technician
 * records, trust discounts, digest rematching, analysis gaps, the removal gate, deep-scan planning
 * and late usage merging. App builds the facts and Judge runs trust assessment and evaluation
 * together. Most tests therefore vary only the name, origin, ad count or path and then read the
 * Decision and its verdict.
 */
using PelbeRix.Core.Security;

namespace Security.Tests.Core;

public sealed class VerdictRulesTests
{
    /// <summary>
    /// By default the facts describe a sideloaded app: play is false rather than null, and the path
    /// sits under /data/app with the name in it. A nonzero ads count becomes that many copies of
    /// one ad event, so ads: 3 gives three events; zero leaves Ads null rather than empty.
    /// </summary>
    internal static SecurityFacts App(string name, bool? play = false, int ads = 0, string? path = null) =>
        new(name, path ?? $"/data/app/~~k1/{name}-1/base.apk")
        {
            FromPlayStore = play,
            Ads = ads == 0 ? null : new AdShow([.. Enumerable.Repeat(new AdShowEvent("com.whatsapp", true), ads)]),
        };

    /// <summary>
    /// Without a given assessment, trust is assessed with an empty context and no user marking. The
    /// '!' expects every evaluation here to carry a Decision.
    /// </summary>
    private static Decision Judge(SecurityFacts facts, TrustAssessment? trust = null) =>
        SecurityEngine.Evaluate(facts, trust ?? TrustPolicy.Assess(facts, new TrustContext(), false)).Decision!;

    [Theory]
    [InlineData("com.system.update.service", null, null, null, ThreatMatchBasis.Name, ScanLevel.Critical, DetectionClass.Malware, false)]
    [InlineData("com.other.name", "/system/app/FotaAgent/FotaAgent.apk", null, null, ThreatMatchBasis.ApkPath, ScanLevel.Critical, DetectionClass.Malware, false)]
    [InlineData("com.other.name", null, "3A:7F:1C:9E:5B:2D:8F:4A:6C:0E:1B:3D:5F:7A:9C:2E:4B:6D:8F:0A:1C:3E:5B:7D:9F:2A:4C:6E:8B:0D:1F:3A", null, ThreatMatchBasis.Certificate, ScanLevel.Critical, DetectionClass.Malware, true)]
    [InlineData("com.other.name", null, null, "9f2c4e8a1b7d3f60c5e9a2b4d8f1c3e7a6b0d2f4e8c1a3b5d7f9e0c2a4b6d8f1", ThreatMatchBasis.Sha256, ScanLevel.Critical, DetectionClass.Malware, true)]
    [InlineData("com.hd.wallpaper.live.free", null, null, null, ThreatMatchBasis.Name, ScanLevel.Suspicious, DetectionClass.Pua, false)]
    [InlineData("com.oem.ad.service", null, null, null, ThreatMatchBasis.Name, ScanLevel.Suspicious, DetectionClass.Policy, false)]
    public void CatalogMatchesByEachBasisSetLevelClassAndAutoSelection(string name, string? path, string? certificate, string? sha256,
        ThreatMatchBasis basis, ScanLevel level, DetectionClass kind, bool autoSelect)
    {
        // The '!' requires every row to match the catalog. Each row fills just one of name, path,
        // certificate or digest, so the basis shows which field matched.
        Assert.Equal(basis, ThreatCatalog.Current.FindMatch(name, path, certificate, sha256)!.Basis);
        var verdict = SecurityEngine.Evaluate(App(name, path: path) with { Certificate = certificate, Sha256 = sha256 }, TrustAssessment.None);
        Assert.Equal((level, kind, DetectionBasis.Catalog), (verdict.Level, verdict.Decision!.Class, verdict.Decision.Basis));
        // Only the certificate and digest rows expect auto-selection. Removal is expected exactly
        // for Malware and PUA, so the Policy row is Suspicious yet can't be removed.
        Assert.Equal(autoSelect, RemovalPolicy.IsAutoSelectable(verdict.Decision));
        Assert.Equal(kind is DetectionClass.Malware or DetectionClass.Pua, RemovalPolicy.IsRemovalAllowed(verdict.Decision));
    }

    [Fact]
    public void TechnicianRecordIsAThreatButNeverAutoSelected()
    {
        // This name yields a technician-reported decision at Critical with Low confidence, and
        // auto-selection is refused despite the threat level.
        var decision = Judge(App("com.chat.messenger.plus.free"));
        Assert.Equal((ScanLevel.Critical, DetectionBasis.TechnicianReported, Confidence.Low),
            (decision.ToVerdict().Level, decision.Basis, decision.Confidence));
        Assert.False(RemovalPolicy.IsAutoSelectable(decision));
        Assert.Null(ThreatCatalog.Current.FindMatch("com.whatsapp", "/data/app/x/base.apk", null, null));
    }

    [Theory]
    [InlineData(false, false, 1, ScanLevel.Suspicious, TrustBasis.None)]     // weak ad evidence counts for an app of unknown origin
    [InlineData(true, false, 1, ScanLevel.Clean, TrustBasis.PlayStore)]      // a Play Store identity sets it aside
    [InlineData(false, true, 1, ScanLevel.Clean, TrustBasis.SystemImage)]    // so does the system image
    [InlineData(true, false, 3, ScanLevel.Suspicious, TrustBasis.PlayStore)] // repeated ads are moderate and count anyway
    public void TrustDiscountsOnlyWeakEvidence(bool play, bool system, int ads, ScanLevel level, TrustBasis basis)
    {
        // Every row keeps exactly one signal, so trust lowers the level without dropping the ad
        // signal. The trust basis is recorded even in the last row, where the evidence still
        // counts.
        var decision = Judge(App("com.some.app", play, ads) with { IsSystemApp = system });
        Assert.Equal((level, basis, 1), (decision.ToVerdict().Level, decision.Context.Trust, decision.ToVerdict().Signals.Count));
    }

    [Fact]
    public void CatalogRematchAddsADigestMatchOnce()
    {
        var analysed = Judge(App("com.renamed.app")).WithApkAnalysis();
        const string sha = "9f2c4e8a1b7d3f60c5e9a2b4d8f1c3e7a6b0d2f4e8c1a3b5d7f9e0c2a4b6d8f1";
        // A digest that matches no entry returns the very same instance, so callers can tell by
        // reference that nothing changed.
        Assert.Same(analysed, CatalogRematch.Apply(analysed, "com.renamed.app", new string('0', 64), null, null));
        var matched = CatalogRematch.Apply(analysed, "com.renamed.app", sha, null, null);
        Assert.Equal((ScanLevel.Critical, Confidence.High), (matched.ToVerdict().Level, matched.Confidence));
        // Applying the catalogued digest again returns the matched instance itself, so repeated
        // rematches never add a second match.
        Assert.Same(matched, CatalogRematch.Apply(matched, "com.renamed.app", sha, null, null));
        // The APK's own digest outranks a certificate match of another entry.
        Assert.Equal(ThreatMatchBasis.Sha256, ThreatCatalog.Current.FindMatch("com.android.sys.monitor", null,
            "3a7f1c9e5b2d8f4a6c0e1b3d5f7a9c2e4b6d8f0a1c3e5b7d9f2a4c6e8b0d1f3a", sha)!.Basis);
    }

    /// <summary>
    /// The label describes to a non-null finding, yet ToEvidence produces no evidence from it with
    /// these arguments.
    /// </summary>
    [Fact]
    public void CorrelatedAdwareProfileIsLeftToDeepScansTrustCheck() =>
        Assert.Empty(StaticFindings.ToEvidence([StaticSignalLabels.Describe("correlated_adware_profile", "static", "x")!], false, "", "", ""));

    /// <summary>
    /// Only the first comma-separated value counts. A short first value yields an empty string, and
    /// an uppercase digest comes back lowercase with the rest ignored.
    /// </summary>
    [Theory]
    [InlineData("AAAA,bbbb", "")]
    [InlineData("9F2C4E8A1B7D3F60C5E9A2B4D8F1C3E7A6B0D2F4E8C1A3B5D7F9E0C2A4B6D8F1, 0000000000000000000000000000000000000000000000000000000000000000", "9f2c4e8a1b7d3f60c5e9a2b4d8f1c3e7a6b0d2f4e8c1a3b5d7f9e0c2a4b6d8f1")]
    public void FirstDigestOfASplitApkField(string? field, string first) => Assert.Equal(first, ApkDigest.First(field));

    [Fact]
    public void UserMarkedSafeAppIsNeverAThreat()
    {
        var facts = App("com.system.update.service");
        var trust = TrustPolicy.Assess(facts, new TrustContext(), userMarkedSafe: true);
        // The name is a catalog threat, and Assess still returns the shared User instance rather
        // than building a new assessment.
        Assert.Same(TrustAssessment.User, trust);
        var verdict = SecurityEngine.Evaluate(facts, trust);
        // The verdict drops to Clean with its user badge, removal is refused, and exactly one
        // signal is kept.
        Assert.Equal((ScanLevel.Clean, "Güvenilir"), (verdict.Level, verdict.Badge));
        Assert.False(RemovalPolicy.IsRemovalAllowed(verdict.Decision));
        Assert.Single(verdict.Signals);
    }

    [Fact]
    public void GapsMakeACleanVerdictLimitedUntilTheApkIsAnalysed()
    {
        // Even a Play Store app whose only gap is a note is Clean but limited, with Low
        // confidence.
        var clean = Judge(App("com.some.app", play: true) with { Gaps = [AnalysisGap.Note(AnalysisGapCode.UsageHistoryEmpty, "boş")] });
        Assert.Equal((ScanLevel.Clean, true, Confidence.Low), (clean.ToVerdict().Level, clean.LimitedAnalysis, clean.Confidence));

        // A pull failure becomes the single gap, and that gap is both an APK analysis failure and
        // blocking.
        var failed = Judge(App("com.some.app", play: true)).WithApkAnalysisFailure(AnalysisGapCode.PullFailed, "alınamadı");
        Assert.True(failed.LimitedAnalysis && failed.Gaps.Single().IsApkAnalysisFailure && failed.Gaps.Single().Blocking);
        // Analysis plus a PC-side report with a known certificate clears the limit and lifts
        // confidence to High.
        var analysed = failed.WithApkAnalysis().WithPcSideReport(certificateKnown: true);
        Assert.Equal((false, Confidence.High), (analysed.LimitedAnalysis, analysed.Confidence));
        // The engine saying it ran no DEX analysis leaves the result limited again.
        Assert.True(ApkAnalysisGaps.ApplyLimits(analysed, ["DEX/YARA analizi yapılmadı"]).LimitedAnalysis);
        Assert.Equal(AnalysisGapCode.ApkTooLargeToScan, ApkAnalysisGaps.ApplyLimits(analysed, ["APK boyut sınırı"]).Gaps.Single().Code);
    }

    [Theory]
    [InlineData(false, ScanLevel.Clean, "Temiz")]
    [InlineData(true, ScanLevel.Suspicious, "Kontrol edilemedi")]
    public void NotAnalysedApkIsNotShownCleanWhenRisky(bool risky, ScanLevel level, string badge)
    {
        // Only the risky flag decides whether a skipped APK still shows Clean: not risky keeps
        // Clean, risky gives Suspicious with its own badge. Either way the decision is limited.
        var verdict = Judge(App("com.some.app")).WithApkNotAnalyzed("kota doldu", risky).ToVerdict();
        Assert.Equal((level, badge, true), (verdict.Level, verdict.Badge, verdict.Decision!.LimitedAnalysis));
        if (risky) Assert.Equal(verdict.Level, BlockVerdict.NotAnalyzed("süre doldu").ToVerdict().Level);
    }

    [Fact]
    public async Task RemovalAllowsThreatsAndHandPickedAppsButDeniesPolicyAndSystem()
    {
        var threat = Judge(App("com.system.update.service"));
        var policy = Judge(App("com.oem.ad.service"));
        var clean = Judge(App("com.some.app"));
        // The five items walk the gate: a catalog threat on a user path, a policy decision, a
        // threat decision under a platform package name, and a plain app on a system path and on a
        // user path. Manual mode allows the first and last items, automatic mode only the first.
        var items = new (string Name, string Path, Decision Decision)[]
        {
            ("com.system.update.service", "/data/app/a-1/base.apk", threat),
            ("com.oem.ad.service", "/data/app/b-1/base.apk", policy),
            ("com.android.settings", "/data/app/c-1/base.apk", threat),
            ("com.some.app", "/system/app/Some/Some.apk", clean),
            ("com.some.app", "/data/app/d-1/base.apk", clean),
        };
        foreach (var (manual, allowed) in new[] { (true, 2), (false, 1) })
        {
            IReadOnlyList<(string, string, Decision)>? removed = null;
            // The removal delegate captures the list it receives, so the test can check that it is
            // the same Allowed list the outcome reports.
            var outcome = await RemovalPolicy.RunAsync(items, item => item.Decision, item => item.Name, item => item.Path,
                _ => Task.FromResult(true), list => { removed = list; return Task.CompletedTask; }, manual);
            Assert.Equal((allowed, items.Length - allowed), (outcome.Allowed.Count, outcome.Denied.Count));
            Assert.Same(outcome.Allowed, removed);
        }
        // Here the confirmation returns false and the remover throws if called. The test passing
        // shows that a declined confirmation skips removal, while the outcome still lists the one
        // allowed item.
        var declined = await RemovalPolicy.RunAsync(items, item => item.Decision, item => item.Name, item => item.Path,
            _ => Task.FromResult(false), _ => throw new InvalidOperationException("removed without consent"), false);
        Assert.Single(declined.Allowed);
    }

    [Fact]
    public void PlannerSelectsRiskFirstWithinQuotaAndLimit()
    {
        DeepScanCandidate Candidate(string name, SecurityFacts facts, string? path = null) =>
            new(name, path ?? facts.ApkPath, Judge(facts));
        var candidates = new[]
        {
            Candidate("com.plain.one", App("com.plain.one")),
            Candidate("com.play.app", App("com.play.app", play: true)),
            Candidate("com.plain.two", App("com.plain.two")),
            Candidate("com.system.update.service", App("com.system.update.service")),
            Candidate("com.ads.app", App("com.ads.app", ads: 3)),
            Candidate("com.bad.path", App("com.bad.path"), "/sdcard/x.apk"),
        };
        // A path under /sdcard makes a candidate ineligible, and it then appears in none of the
        // plan lists checked below.
        Assert.False(DeepScanPlanner.IsEligible(candidates[^1]));

        // With quota 4 and limit 1, the catalog threat and the ad-heavy app come first and only
        // one of the two plain apps is selected. The Play Store app is judged not needed, and the
        // second plain app is skipped as not risky.
        var plan = DeepScanPlanner.Plan(candidates, quota: 4, limit: 1);
        Assert.Equal(["com.system.update.service", "com.ads.app", "com.plain.one"], plan.Selected.Select(item => item.PackageName));
        Assert.Equal("com.play.app", plan.NotNeededList.Single().PackageName);
        Assert.Equal(("com.plain.two", false), (plan.Skipped.Single().Candidate.PackageName, plan.Skipped.Single().Risky));
        Assert.Contains("sınır", plan.Skipped[0].Detail);

        // With quota 1, only the catalog threat is selected. The ad app is skipped first and
        // marked risky, then both plain apps follow, and the first detail cites the quota.
        var tight = DeepScanPlanner.Plan(candidates, quota: 1, limit: 50);
        Assert.Equal([true, false, false], tight.Skipped.Select(item => item.Risky));
        Assert.Contains("kota", tight.Skipped[0].Detail);
    }

    [Theory]
    [InlineData(1, 1, false, true)]  // no new events
    [InlineData(1, 2, true, true)]   // new events, same strength: the decision stays
    [InlineData(1, 3, true, false)]  // repeated now: the decision changes
    public void LateUsageChangesTheDecisionOnlyWhenTheEvidenceDoes(int before, int after, bool fresh, bool same)
    {
        var start = App("com.some.app", ads: before);
        var current = Judge(start).WithApkAnalysis();
        var late = App("com.some.app", ads: after);
        Assert.Equal(fresh, LateUsageMerge.HasNewEvents(start.Ads, late.Ads));
        var merged = LateUsageMerge.WithShows(start, late.Ads);
        // Apply returns the current instance when the re-judged decision has the same strength,
        // and a different one only when the evidence strength changes.
        var final = LateUsageMerge.Apply(current, Judge(merged));
        Assert.Equal(same, ReferenceEquals(final, current));
        // In every row the evidence count matches the current decision, including the row where
        // the decision is replaced.
        Assert.Equal(current.Evidence.Count, final.Evidence.Count);
    }
}
