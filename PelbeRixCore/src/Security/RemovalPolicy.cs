namespace PelbeRix.Core.Security;

public sealed class RemovalOutcome<T>(IReadOnlyList<T> allowed, IReadOnlyList<T> denied)
{
    public IReadOnlyList<T> Allowed { get; } = allowed;
    public IReadOnlyList<T> Denied { get; } = denied;
}

/// <summary>Which judged apps may be removed, by the class of their decision.</summary>
public static class RemovalPolicy
{
    /// <summary>
    /// Ticked without asking only for a high-confidence malware decision that rests on an
    /// independent detection, not on a technician's record.
    /// </summary>
    public static bool IsAutoSelectable(Decision? decision) =>
        decision is { Class: DetectionClass.Malware, Action: RecommendedAction.Remove, Confidence: Confidence.High }
        && decision.Basis != DetectionBasis.TechnicianReported;

    /// <summary>Removal is recommended for malware and adware/PUA outside the system image.</summary>
    public static bool IsRemovalAllowed(Decision? decision) => decision?.Action == RecommendedAction.Remove;

    /// <summary>
    /// Splits the picked items: a removable user app whose class allows removal, or, when the user
    /// picked it by hand, any class but product policy and the system image. The allowed ones are
    /// removed once <paramref name="confirm"/> agrees.
    /// </summary>
    public static async Task<RemovalOutcome<T>> RunAsync<T>(
        IReadOnlyList<T> picked, Func<T, Decision?> decision, Func<T, string> packageName, Func<T, string> apkPath,
        Func<IReadOnlyList<T>, Task<bool>> confirm, Func<IReadOnlyList<T>, Task> remove, bool manual)
    {
        var allowed = new List<T>();
        var denied = new List<T>();
        foreach (var item in picked)
        {
            var judged = decision(item);
            var ok = PackageGuard.CanUninstall(packageName(item), apkPath(item)) &&
                (IsRemovalAllowed(judged) || manual && judged is not ({ Class: DetectionClass.Policy }
                    or { Context.Trust: TrustBasis.SystemImage or TrustBasis.PlatformSigned }));
            (ok ? allowed : denied).Add(item);
        }
        // No ConfigureAwait(false): confirm and remove are the caller's window code.
        if (allowed.Count > 0 && await confirm(allowed)) await remove(allowed);
        return new RemovalOutcome<T>(allowed, denied);
    }
}
