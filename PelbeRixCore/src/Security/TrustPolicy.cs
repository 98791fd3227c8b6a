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

/// <summary>Device-wide trust inputs. The platform certificates are not read from the phone, so it holds none.</summary>
public sealed class TrustContext;

public static class TrustPolicy
{
    /// <summary>
    /// The user's mark wins; then the system image and a Play Store install. Anything else is None.
    /// </summary>
    public static TrustAssessment Assess(SecurityFacts facts, TrustContext trust, bool userMarkedSafe)
    {
        if (userMarkedSafe) return TrustAssessment.User;
        if (facts.IsSystemApp) return new TrustAssessment(TrustBasis.SystemImage);
        return facts.FromPlayStore == true ? new TrustAssessment(TrustBasis.PlayStore) : TrustAssessment.None;
    }
}
