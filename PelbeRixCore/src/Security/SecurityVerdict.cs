namespace PelbeRix.Core.Security;

/// <summary>
/// Severity of a row, lowest first, so OrderByDescending puts the most severe first. Each level is
/// declared once; the view model's names (Warn, Threat, Bad) are the same levels.
/// </summary>
public enum ScanLevel
{
    Clean = 0,
    Suspicious = 1,
    Warn = Suspicious,
    Critical = 2,
    Threat = Critical,
    Bad = Critical,
}

/// <summary>
/// What a row shows: level, badge, headline, summary and signals, with the decision behind them
/// (null only for a verdict that was never judged).
/// </summary>
public sealed record SecurityVerdict(
    ScanLevel Level,
    string Badge,
    string Headline,
    string Summary,
    IReadOnlyList<SecuritySignal> Signals,
    Decision? Decision);

/// <summary>One line of evidence as the row's signal list shows it.</summary>
public sealed class SecuritySignal(string title, string detail)
{
    public string Title { get; } = title;
    public string Detail { get; } = detail;
}
