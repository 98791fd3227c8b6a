namespace PelbeRix.Core.Security;

public static partial class SecurityEngine
{
    /// <summary>The rule set the scan logs; the shipped catalogue carries the same version.</summary>
    internal const string RuleSet = "2026.10.r10.7";

    /// <summary>Ads opened over other apps this many times count as repeated.</summary>
    internal const int RepeatedAds = 3;

    /// <summary>
    /// Judges one app: a threat-catalogue match, ads opened over other apps, and risky abilities of
    /// an app that did not come from the Play Store. The trust assessment discounts weak evidence.
    /// </summary>
    public static SecurityVerdict Evaluate(SecurityFacts facts, TrustAssessment trust)
    {
        var evidence = new List<Evidence>();
        var catalog = ThreatCatalog.Current;
        if (catalog.FindMatch(facts.PackageName, facts.ApkPath, facts.Certificate, facts.Sha256) is { } match)
            evidence.Add(match.ToEvidence(catalog.Version));
        if (AdEvidence(facts.Ads) is { } ads) evidence.Add(ads);
        if (facts.FromPlayStore != true && !facts.IsSystemApp && SideloadEvidence(facts.Behavior) is { } sideload)
            evidence.Add(sideload);
        return Decision.Create(trust.Basis, evidence, facts.Gaps).ToVerdict();
    }

    /// <summary>
    /// Ads opened while another app was in use; repeated, or over more than one app, it is moderate
    /// evidence.
    /// </summary>
    private static Evidence? AdEvidence(AdShow? ads)
    {
        if (ads?.Summary is not { QualifiedEvents: > 0 } summary) return null;
        var shown = summary.QualifiedEvents;
        return new Evidence("SV-AD-FOREIGN", RuleSet, EvidenceKind.BehaviorAssertion,
            shown >= RepeatedAds || summary.DistinctHosts > 1 ? EvidenceStrength.Moderate : EvidenceStrength.WeakCorroborated, "usagestats",
            "Başka uygulamaların üstünde reklam açıyor",
            $"Kullanım geçmişinde başka bir uygulama kullanılırken {shown} kez reklam/açılır pencere açtı.", 40, ThreatCategory.Adware);
    }

    /// <summary>
    /// Abilities that let an app watch or steer the phone or install others. Drawing over apps and
    /// starting at boot are common and only listed beside them.
    /// </summary>
    private static Evidence? SideloadEvidence(AppBehavior? behavior)
    {
        if (behavior is null) return null;
        var risky = new List<string>();
        if (behavior.Accessibility) risky.Add("erişilebilirlik hizmeti");
        if (behavior.DeviceAdmin) risky.Add("cihaz yöneticisi");
        if (behavior.NotificationListener) risky.Add("bildirim okuma");
        if (behavior.InstallPackages) risky.Add("uygulama yükleme");
        if (risky.Count == 0) return null;
        if (behavior.Overlay) risky.Add("diğer uygulamaların üstünde çizim");
        if (behavior.BootStart) risky.Add("açılışta başlama");
        return new Evidence("SV-BH-SIDELOAD", RuleSet, EvidenceKind.BehaviorAssertion, EvidenceStrength.Moderate, "dumpsys package",
            "Play Store dışından kurulmuş, riskli yetkiler", "Play Store dışından kurulan uygulama şunları istiyor: " + string.Join(", ", risky) + ".",
            30, ThreatCategory.Suspicious);
    }
}
