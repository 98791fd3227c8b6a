namespace PelbeRix.Core.Security;

public enum EvidenceKind
{
    CatalogMatch,
    TechnicianReport,
    BehaviorAssertion,
    StaticFinding,
    RuntimeObservation,
    /// <summary>Rebuilt from a verdict that had no decision.</summary>
    Legacy,
}

/// <summary>
/// Ordered weakest first. Weak and WeakCorroborated evidence does not count for an app with a
/// trusted identity.
/// </summary>
public enum EvidenceStrength
{
    Weak,
    WeakCorroborated,
    Moderate,
    Strong,
    /// <summary>The APK itself (digest or signing certificate) is a known threat.</summary>
    Definitive,
}

public enum ThreatCategory
{
    Suspicious,
    Adware,
    Pua,
    Spyware,
    Dropper,
    Malware,
    Policy,
}

/// <summary>One piece of evidence behind a decision, with the rule that produced it.</summary>
public sealed class Evidence(
    string ruleId, string ruleVersion, EvidenceKind kind, EvidenceStrength strength, string source,
    string title, string detail, int weight, ThreatCategory category)
{
    public string RuleId { get; } = ruleId;
    public string RuleVersion { get; } = ruleVersion;
    public EvidenceKind Kind { get; } = kind;
    public EvidenceStrength Strength { get; } = strength;
    public string Source { get; } = source;
    public string Title { get; } = title;
    public string Detail { get; } = detail;
    /// <summary>Orders evidence of the same strength; the heaviest leads the headline.</summary>
    public int Weight { get; } = weight;
    public ThreatCategory Category { get; } = category;
}
