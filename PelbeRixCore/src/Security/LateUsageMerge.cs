namespace PelbeRix.Core.Security;

/// <summary>Usage history read again at the end of a scan, for ads opened while the scan ran.</summary>
public static class LateUsageMerge
{
    public static bool HasNewEvents(AdShow? before, AdShow? after) =>
        (after?.Summary?.QualifiedEvents ?? 0) > (before?.Summary?.QualifiedEvents ?? 0);

    public static SecurityFacts WithShows(SecurityFacts facts, AdShow? shows) => facts with { Ads = shows };

    /// <summary>
    /// Adds to <paramref name="current"/> the late evidence it lacks or holds at another strength;
    /// everything else in it (APK analysis, runtime) stays. Unchanged, it is the same instance.
    /// </summary>
    public static Decision Apply(Decision current, Decision late) =>
        current.Combine(late.Evidence.Where(item =>
            !current.Evidence.Any(old => old.RuleId == item.RuleId && old.Strength == item.Strength)).ToList());
}
