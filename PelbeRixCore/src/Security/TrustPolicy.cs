namespace PelbeRix.Core.Security;

/// <summary>Why an app's identity is trusted; None is an app of unknown origin.</summary>
public enum TrustBasis
{
    None,
    PlayStore,
    SystemImage,
    PlatformSigned,
    /// <summary>The user marked the app safe.</summary>
    User,
}

public sealed class TrustAssessment(TrustBasis basis)
{
    public static TrustAssessment None { get; } = new(TrustBasis.None);
    public static TrustAssessment User { get; } = new(TrustBasis.User);

    public TrustBasis Basis { get; } = basis;
}

/// <summary>
/// Device-wide trust inputs: the signing certificates of the phone's platform (the "android"
/// package), when known.
/// </summary>
public sealed class TrustContext(IEnumerable<string>? platformCertificates = null)
{
    public IReadOnlySet<string> PlatformCertificates { get; } =
        new HashSet<string>(platformCertificates ?? [], StringComparer.OrdinalIgnoreCase);
}

public static class TrustPolicy
{
    /// <summary>
    /// The user's mark wins; then the system image, the platform certificate and a Play Store
    /// install. Anything else is None.
    /// </summary>
    public static TrustAssessment Assess(SecurityFacts facts, TrustContext trust, bool userMarkedSafe)
    {
        if (userMarkedSafe) return TrustAssessment.User;
        if (facts.IsSystemApp) return new TrustAssessment(TrustBasis.SystemImage);
        if (!string.IsNullOrWhiteSpace(facts.Certificate) && trust.PlatformCertificates.Contains(facts.Certificate))
            return new TrustAssessment(TrustBasis.PlatformSigned);
        return facts.FromPlayStore == true ? new TrustAssessment(TrustBasis.PlayStore) : TrustAssessment.None;
    }
}
