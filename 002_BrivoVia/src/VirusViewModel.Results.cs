using CommunityToolkit.Mvvm.ComponentModel;
using PelbeRix.Core;
using PelbeRix.Core.Security;

namespace BrivoVia;

public partial class VirusViewModel : ObservableObject
{
    /// <summary>
    /// Bands: 80–100 is "ok", 50–79 is "warn" and below 50 is "bad". ScoreLabel stays empty until a
    /// score exists.
    /// </summary>
    public string ScoreTone => Score >= 80 ? "ok" : Score >= 50 ? "warn" : "bad";

    public string ScoreLabel => !HasScore ? "" : Score >= 80 ? "Güvenli" : Score >= 50 ? "Dikkat" : "Riskli";

    public string Summary =>
        $"{AppCount} uygulama · {ThreatCount} tehdit · {ReviewCount} inceleme · {CleanCount} temiz"
        + (PuaCount > 0 ? $" · {PuaCount} Adware/PUA" : "")
        + (PolicyCount > 0 ? $" · {PolicyCount} ürün politikası" : "")
        + (UncheckedCount > 0 ? $" · {UncheckedCount} kontrol edilemedi" : "");

    /// <summary>
    /// Scanning is blocked while a prompt is open or the phone still waits for authorization.
    /// </summary>
    public bool CanRun => !IsBusy && !HasPrompt && _adbSerial is not null && !NeedsAuth;
    public bool ShowWork => IsBusy;
    public bool ShowStages => IsBusy;
    public bool ShowDeviceCard => _adbSerial is not null && !NeedsAuth;
    /// <summary>
    /// ShowIdle and ShowScanHint differ only in ShowDeviceCard, so at most one of them is true.
    /// </summary>
    public bool ShowIdle => !IsBusy && !HasScore && !ShowDeviceCard;
    public bool ShowScanHint => !IsBusy && !HasScore && ShowDeviceCard;
    public bool ShowCenterStatus => !IsBusy && HasScore;
    public bool ShowThreatActions => ThreatCount > 0;
    public bool HasUnchecked => UncheckedCount > 0;
    public bool HasPolicy => PolicyCount > 0;
    public bool ShowSelectedActions => Selected is not null;
    public bool ShowDeleteSelected => Selected is not null && Selected.Level != ScanLevel.Threat;
    public bool ShowSiteAction => _device.ActiveSpam.Count > 0;
    public bool ShowApkAction => _device.ApkFiles.Count > 0;
    public bool HasSites => Sites.Count > 0;

    /// <summary>
    /// Counts the rows per result class and computes the score from the threat and review results,
    /// the device's security settings and the ad sites that can still notify.
    /// </summary>
    private void Recount() => OnUi(() =>
    {
        // Level drives the threat, review and clean counts. The unchecked, policy and PUA counts
        // come from the decision class, so a row can be counted in both.
        ThreatCount = Rows.Count(row => row.Level == ScanLevel.Bad);
        ReviewCount = Rows.Count(row => row.Level == ScanLevel.Warn);
        CleanCount = Rows.Count(row => row.Level == ScanLevel.Clean);
        UncheckedCount = Rows.Count(row => row.Decision?.Class == DetectionClass.Unverified);
        PolicyCount = Rows.Count(row => row.Decision?.Class == DetectionClass.Policy);
        PuaCount = Rows.Count(row => IsPua(row.Decision));
        AppCount = Rows.Count;
        // Every check that is not clean is a finding; blocked ones weigh 10 and the rest weigh 4.
        var findings = _device.Checks.Where(check => check.State != CheckState.Clean).ToList();
        var blocked = findings.Count(check => check.State == CheckState.Blocked);
        // Example: 1 threat, 2 reviews, 1 blocked check, 2 other findings and 3 active ad sites
        // give 100−30−16−10−8−15 = 21. Three reviews and one unblocked finding give 72, which is
        // "warn".
        var score = 100 - 30 * ThreatCount - 8 * ReviewCount - 10 * blocked - 4 * (findings.Count - blocked)
                    - 5 * _device.ActiveSpam.Count;
        // Any threat puts the score in the risky band (under 50).
        if (ThreatCount > 0) score = Math.Min(score, 49);
        // Large deductions can go below zero; for example, 4 threats give −20, which is clamped to
        // 0.
        Score = Math.Clamp(score, 0, 100);
    });

    /// <summary>
    /// Rebuilds Visible from Rows: the filter chip, the search text and, outside the full list, only
    /// the rows that are not clean. The most severe rows come first.
    /// </summary>
    private void ApplyFilter()
    {
        // A null query counts as no search, and a null filter counts as "all".
        var query = (Query ?? "").Trim();
        var filter = Filter ?? "all";
        // Under "all", clean rows appear only with ShowAllApps, while other chips go through
        // Matches and ignore ShowAllApps. Ties in level are ordered by name.
        var rows = Rows
            .Where(row => filter == "all" ? ShowAllApps || row.Level != ScanLevel.Clean : Matches(row, filter))
            .Where(row => query.Length == 0
                          || row.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                          || row.PackageName.Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(row => row.Level)
            .ThenBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Visible is refilled in place, so the bound view keeps the same collection.
        Visible.Clear();
        foreach (var row in rows) Visible.Add(row);
        // A selection that the filter hides is cleared, which also hides the selected-row actions.
        if (Selected is not null && !rows.Contains(Selected)) Selected = null;
    }

    /// <summary>
    /// An unknown filter value matches every row.
    /// </summary>
    private static bool Matches(AppRow row, string filter) => filter switch
    {
        ResultFilter.Threat => row.Level == ScanLevel.Bad,
        ResultFilter.Review => row.Level == ScanLevel.Warn,
        ResultFilter.Clean => row.Level == ScanLevel.Clean,
        ResultFilter.Unchecked => row.Decision?.Class == DetectionClass.Unverified,
        ResultFilter.Policy => row.Decision?.Class == DetectionClass.Policy,
        ResultFilter.Pua => IsPua(row.Decision),
        _ => true,
    };

    /// <summary>
    /// CanExecute depends on state that raises no command notifications, so this must run after
    /// each change to that state.
    /// </summary>
    private void NotifyCommands()
    {
        ScanCommand.NotifyCanExecuteChanged();
        RetryCommand.NotifyCanExecuteChanged();
        RemoveThreatsCommand.NotifyCanExecuteChanged();
        RemoveSelectedCommand.NotifyCanExecuteChanged();
        RebootCommand.NotifyCanExecuteChanged();
        MarkSafeCommand.NotifyCanExecuteChanged();
        BlockSitesCommand.NotifyCanExecuteChanged();
        BlockSiteCommand.NotifyCanExecuteChanged();
        FixCheckCommand.NotifyCanExecuteChanged();
        DeleteApksCommand.NotifyCanExecuteChanged();
    }
}
