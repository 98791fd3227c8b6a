namespace PelbeRix.Core.Security;

/// <summary>An engine static signal in the words the row shows.</summary>
public sealed class StaticSignal(string id, string title, string detail, ThreatCategory category, bool strong)
{
    public string Id { get; } = id;
    public string Title { get; } = title;
    public string Detail { get; } = detail;
    public ThreatCategory Category { get; } = category;
    /// <summary>Backs a strong category (spyware, adware, dropper, suspicious behaviour).</summary>
    public bool Strong { get; } = strong;
}

public static class StaticSignalLabels
{
    private static readonly Dictionary<string, (string Title, ThreatCategory Category, bool Strong)> Known = new(StringComparer.Ordinal)
    {
        ["embedded_dex"] = ("Gömülü DEX kodu", ThreatCategory.Dropper, true),
        ["hidden_dex"] = ("Gizli DEX yükleme", ThreatCategory.Dropper, true),
        ["sms_abuse"] = ("SMS okuma/gönderme kodu", ThreatCategory.Spyware, true),
        ["overlay_ads"] = ("Üstte reklam penceresi kodu", ThreatCategory.Adware, true),
        ["aggressive_ad_sdk"] = ("Agresif reklam SDK'sı", ThreatCategory.Adware, false),
        ["correlated_adware_profile"] = ("Korelasyonlu reklam profili", ThreatCategory.Adware, false),
    };

    /// <summary>The signal as shown, or null for an unknown id or a live-observation signal.</summary>
    public static StaticSignal? Describe(string id, string family, string detail) =>
        family != "runtime" && Known.TryGetValue(id, out var known)
            ? new StaticSignal(id, known.Title, detail, known.Category, known.Strong)
            : null;

    public static bool HasStrongCategoryEvidence(IEnumerable<string> signalIds) =>
        signalIds.Any(id => Known.TryGetValue(id, out var known) && known.Strong);
}

public static class StaticFindings
{
    /// <summary>
    /// One piece of evidence per signal, and, when the engine's category is backed by strong
    /// signals, one strong piece for the category itself. The correlated adware profile gives none
    /// here: DeepScan adds it only for apps outside the system image.
    /// </summary>
    public static List<Evidence> ToEvidence(IReadOnlyList<StaticSignal> signals, bool strongCategory, string title, string summary, string category)
    {
        var evidence = signals.Where(signal => signal.Id != "correlated_adware_profile").Select(signal => new Evidence("SV-ST-" + signal.Id.ToUpperInvariant(), SecurityEngine.RuleSet,
            EvidenceKind.StaticFinding, signal.Strong ? EvidenceStrength.Moderate : EvidenceStrength.Weak, "BrivoViaEngine",
            signal.Title, signal.Detail, 20, signal.Category)).ToList();
        if (strongCategory)
        {
            evidence.Add(new Evidence("SV-ST-CATEGORY", SecurityEngine.RuleSet, EvidenceKind.StaticFinding, EvidenceStrength.Strong,
                "BrivoViaEngine", title, summary, 80, category switch
                {
                    "spyware_candidate" => ThreatCategory.Spyware,
                    "adware_candidate" => ThreatCategory.Adware,
                    "dropper" => ThreatCategory.Dropper,
                    _ => ThreatCategory.Suspicious,
                }));
        }
        return evidence;
    }
}
