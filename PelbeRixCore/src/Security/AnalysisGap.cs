namespace PelbeRix.Core.Security;

/// <summary>What a scan could not analyse, and why.</summary>
public enum AnalysisGapCode
{
    SystemAppListUnavailable,
    UsageHistoryEmpty,
    PopupAttributionLimited,
    PullFailed,
    UnsupportedFormat,
    Timeout,
    BundleOrObbOutOfScope,
    ApkTooLargeToScan,
    AnalysisFailed,
    NotAnalyzed,
}

/// <summary>
/// One analysis gap. A blocking gap means the verdict could not rest on the missing part; a note
/// (<see cref="Note"/>) only tells what was not measured.
/// </summary>
public sealed class AnalysisGap(AnalysisGapCode code, string detail, bool blocking)
{
    public AnalysisGapCode Code { get; } = code;
    public string Detail { get; } = detail;
    public bool Blocking { get; } = blocking;

    /// <summary>
    /// True only when the APK content itself was not analysed (pull, format, timeout or engine
    /// failure). A too-large or out-of-scope APK and the non-APK gaps are limits, not failures.
    /// </summary>
    public bool IsApkAnalysisFailure => Code is AnalysisGapCode.PullFailed or AnalysisGapCode.UnsupportedFormat
        or AnalysisGapCode.Timeout or AnalysisGapCode.AnalysisFailed or AnalysisGapCode.NotAnalyzed;

    /// <summary>A non-blocking gap outside the APK analysis (lists, usage history, pop-up attribution).</summary>
    public static AnalysisGap Note(AnalysisGapCode code, string detail) => new(code, detail, false);
}
