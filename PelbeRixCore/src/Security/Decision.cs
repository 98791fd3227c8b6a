namespace PelbeRix.Core.Security;

/// <summary>What the leading evidence rests on; TechnicianReported is a record from a technician.</summary>
public enum DetectionBasis
{
    None,
    Catalog,
    Behavior,
    ApkContent,
    Runtime,
    TechnicianReported,
}

/// <summary>Unverified: the APK content could not be analysed and nothing else clears the app.</summary>
public enum DetectionClass
{
    Clean,
    Unverified,
    Suspicious,
    Pua,
    Malware,
    Policy,
}

public enum Confidence
{
    Low,
    Medium,
    High,
}

public enum RecommendedAction
{
    None,
    Review,
    Remove,
}

public sealed class DecisionContext(TrustBasis trust)
{
    public TrustBasis Trust { get; } = trust;
}

/// <summary>
/// The judgement of one app: its evidence, the analysis gaps and the trust context. Immutable; the
/// With* methods and Combine return copies, and everything shown is worked out from those inputs.
/// </summary>
public sealed class Decision
{
    private readonly Evidence? _lead;
    private readonly int _discounted;

    private Decision(DecisionContext context, IReadOnlyList<Evidence> evidence, IReadOnlyList<AnalysisGap> gaps,
        bool apkAnalyzed, bool? pcCertificateKnown, string? unverified)
    {
        Context = context;
        Evidence = evidence;
        Gaps = gaps;
        ApkAnalyzed = apkAnalyzed;
        PcCertificateKnown = pcCertificateKnown;
        Unverified = unverified;

        // A user's mark sets every piece aside; any other trusted identity sets aside weak evidence.
        var counted = evidence.Where(item => context.Trust != TrustBasis.User &&
            (context.Trust == TrustBasis.None || item.Strength > EvidenceStrength.WeakCorroborated)).ToList();
        _discounted = evidence.Count - counted.Count;
        _lead = counted.OrderByDescending(item => item.Strength).ThenByDescending(item => item.Weight).FirstOrDefault();
        Class = _lead is null
            ? unverified is not null ? DetectionClass.Unverified : DetectionClass.Clean
            : _lead.Category switch
            {
                ThreatCategory.Policy => DetectionClass.Policy,
                ThreatCategory.Adware or ThreatCategory.Pua => DetectionClass.Pua,
                ThreatCategory.Malware or ThreatCategory.Spyware or ThreatCategory.Dropper
                    when _lead.Strength >= EvidenceStrength.Strong => DetectionClass.Malware,
                _ => DetectionClass.Suspicious,
            };
        Basis = _lead?.Kind switch
        {
            EvidenceKind.CatalogMatch => DetectionBasis.Catalog,
            EvidenceKind.TechnicianReport => DetectionBasis.TechnicianReported,
            EvidenceKind.BehaviorAssertion => DetectionBasis.Behavior,
            EvidenceKind.StaticFinding => DetectionBasis.ApkContent,
            EvidenceKind.RuntimeObservation => DetectionBasis.Runtime,
            _ => DetectionBasis.None,
        };
        Confidence = _lead is null
            ? gaps.Count > 0 || unverified is not null ? Confidence.Low
                : apkAnalyzed && pcCertificateKnown == true ? Confidence.High : Confidence.Medium
            : Basis == DetectionBasis.TechnicianReported || _lead.Strength < EvidenceStrength.Moderate ? Confidence.Low
            // Strong evidence is high confidence when it names the APK itself or something else backs it.
            : _lead.Strength == EvidenceStrength.Definitive || _lead.Strength == EvidenceStrength.Strong && counted.Count > 1
                ? Confidence.High
                : Confidence.Medium;
        Action = Class switch
        {
            DetectionClass.Clean => RecommendedAction.None,
            DetectionClass.Malware or DetectionClass.Pua when context.Trust is not (TrustBasis.SystemImage or TrustBasis.PlatformSigned)
                => RecommendedAction.Remove,
            _ => RecommendedAction.Review,
        };
    }

    public DecisionContext Context { get; }
    public IReadOnlyList<Evidence> Evidence { get; }
    public IReadOnlyList<AnalysisGap> Gaps { get; }
    public DetectionClass Class { get; }
    public DetectionBasis Basis { get; }
    public Confidence Confidence { get; }
    public RecommendedAction Action { get; }

    /// <summary>Something could not be analysed, so a clean result is not a full one.</summary>
    public bool LimitedAnalysis => Gaps.Count > 0;

    public string? BasisLabel => Basis switch
    {
        DetectionBasis.Catalog or DetectionBasis.TechnicianReported => _lead!.Source,
        DetectionBasis.Behavior => "Cihazda gözlenen davranış",
        DetectionBasis.ApkContent => "APK içeriği (DEX / YARA)",
        DetectionBasis.Runtime => "Canlı gözlem",
        _ => null,
    };

    /// <summary>The APK content was analysed.</summary>
    internal bool ApkAnalyzed { get; }

    /// <summary>Null: no PC-side report; otherwise whether it read the signing certificate.</summary>
    internal bool? PcCertificateKnown { get; }

    /// <summary>Why a risky app's APK content was not analysed; null when it was or is not risky.</summary>
    internal string? Unverified { get; }

    internal ScanLevel Level => Class switch
    {
        DetectionClass.Clean => ScanLevel.Clean,
        DetectionClass.Malware => ScanLevel.Critical,
        _ => ScanLevel.Suspicious,
    };

    internal static Decision Create(TrustBasis trust, IReadOnlyList<Evidence> evidence, IReadOnlyList<AnalysisGap> gaps,
        bool apkAnalyzed = false, bool? pcCertificateKnown = null, string? unverified = null) =>
        new(new DecisionContext(trust), evidence, gaps, apkAnalyzed, pcCertificateKnown, unverified);

    /// <summary>
    /// A verdict without a decision becomes one: its signals turn into evidence as strong as its
    /// level (none for a clean verdict), with no trust and no gaps.
    /// </summary>
    public static Decision FromLegacy(SecurityVerdict verdict)
    {
        var signals = verdict.Signals.Count > 0 ? verdict.Signals : [new SecuritySignal(verdict.Headline, verdict.Summary)];
        var evidence = verdict.Level == ScanLevel.Clean
            ? []
            : signals.Select(signal => new Evidence("SV-LEGACY", SecurityEngine.RuleSet, EvidenceKind.Legacy,
                verdict.Level == ScanLevel.Critical ? EvidenceStrength.Strong : EvidenceStrength.Moderate, "Önceki karar",
                signal.Title, signal.Detail, 10,
                verdict.Level == ScanLevel.Critical ? ThreatCategory.Malware : ThreatCategory.Suspicious)).ToList();
        return Create(TrustBasis.None, evidence, []);
    }

    /// <summary>
    /// Adds evidence; a piece with the same rule id replaces the earlier one, so merging a report
    /// again does not count it twice. No evidence gives this same instance.
    /// </summary>
    public Decision Combine(IReadOnlyList<Evidence> evidence)
    {
        if (evidence.Count == 0) return this;
        var ids = evidence.Select(item => item.RuleId).ToHashSet(StringComparer.Ordinal);
        return Copy(evidence: [.. Evidence.Where(item => !ids.Contains(item.RuleId)), .. evidence]);
    }

    /// <summary>The APK content was analysed: earlier APK failures and the not-analysed mark go.</summary>
    public Decision WithApkAnalysis() =>
        new(Context, Evidence, [.. Gaps.Where(gap => !gap.IsApkAnalysisFailure)], true, PcCertificateKnown, null);

    /// <summary>A size or split/OBB limit is a note; any other failure is a blocking gap.</summary>
    public Decision WithApkAnalysisFailure(AnalysisGapCode code, string detail) =>
        Copy(gaps: [.. Gaps, new AnalysisGap(code, detail, code is not (AnalysisGapCode.ApkTooLargeToScan or AnalysisGapCode.BundleOrObbOutOfScope))]);

    /// <summary>
    /// The APK content was not analysed (quota, path). A risky app is not shown as clean for it.
    /// </summary>
    public Decision WithApkNotAnalyzed(string detail, bool risky) =>
        new(Context, Evidence, [.. Gaps, new AnalysisGap(AnalysisGapCode.NotAnalyzed, detail, risky)], ApkAnalyzed, PcCertificateKnown,
            risky ? detail : Unverified);

    /// <summary>The PC computed the APK's digest itself; certificateKnown: it also read the signer.</summary>
    public Decision WithPcSideReport(bool certificateKnown) =>
        new(Context, Evidence, Gaps, ApkAnalyzed, certificateKnown, Unverified);

    internal Decision WithGaps(IEnumerable<AnalysisGap> gaps) => Copy(gaps: [.. Gaps, .. gaps]);

    private Decision Copy(IReadOnlyList<Evidence>? evidence = null, IReadOnlyList<AnalysisGap>? gaps = null) =>
        new(Context, evidence ?? Evidence, gaps ?? Gaps, ApkAnalyzed, PcCertificateKnown, Unverified);

    public SecurityVerdict ToVerdict()
    {
        var badge = Class switch
        {
            DetectionClass.Clean => Context.Trust == TrustBasis.User ? "Güvenilir" : "Temiz",
            DetectionClass.Unverified => "Kontrol edilemedi",
            DetectionClass.Suspicious => "Şüpheli",
            DetectionClass.Pua => "Reklam / PUA",
            DetectionClass.Malware => "Tehdit",
            _ => "Ürün politikası",
        };
        var headline = _lead?.Title ?? (Class == DetectionClass.Unverified
            ? "APK içeriği taranamadı"
            : Context.Trust switch
            {
                TrustBasis.User => "Kullanıcı güvenli olarak işaretledi",
                TrustBasis.PlayStore => "Play Store uygulaması, risk kanıtı yok",
                TrustBasis.SystemImage or TrustBasis.PlatformSigned => "Sistem uygulaması, risk kanıtı yok",
                _ => "Risk kanıtı bulunmadı",
            });
        var summary = _lead is not null
            ? _lead.Detail + (Evidence.Count - _discounted > 1 ? $" Ayrıca {Evidence.Count - _discounted - 1} kanıt daha var." : "")
            : Class == DetectionClass.Unverified
                ? Unverified!
                : "Katalog, kurulum kaynağı ve davranış kontrollerinde risk kanıtı bulunmadı."
                  + (_discounted > 0 ? $" {_discounted} işaret güvenilir kimlik nedeniyle karara katılmadı." : "");
        return new SecurityVerdict(Level, badge, headline, summary,
            Evidence.Select(item => new SecuritySignal(item.Title, item.Detail)).ToList(), this);
    }
}
