/*
 * View-model rows for a WPF window, built on CommunityToolkit observable properties. AppRow holds
 * one scanned app. Its Apply method copies a SecurityVerdict into bindable text, appending a
 * limited-analysis badge suffix, a technician suffix and a gap-specific summary note. ToVerdict
 * turns the row back into a verdict, and applying that result again leaves the same text, because
 * the appends are guarded. CheckRow exposes a DeviceCheck read-only, plus an open flag for
 * drilldown. StageRow tracks a pipeline stage's state, LogRow renders repeated log lines as a
 * count, and SpecLine and HistoryRow are immutable display records.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using PelbeRix.Core.Security;

namespace BrivoVia;

public partial class AppRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    // Sideloaded APKs have no icon; the row template hides the panel while Icon is null.
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private ImageSource? icon;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool fromPlay;

    /// <summary>
    /// IsThreat and IsReview are computed from Level, so a Level change raises their notifications
    /// too.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsThreat))]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsReview))]
    private PelbeRix.Core.Security.ScanLevel level;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool selected;

    /// <summary>
    /// ConfidenceText and BasisText both read Decision, so assigning it refreshes both bindings.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ConfidenceText))]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(BasisText))]
    private PelbeRix.Core.Security.Decision? decision;

    /// <summary>
    /// Package, path and name are fixed for the row's lifetime, and only scan results change
    /// afterwards.
    /// </summary>
    public AppRow(string package, string path, string name) { PackageName = package; ApkPath = path; Name = name; }
    public string PackageName { get; }
    public string ApkPath { get; }
    public string Name { get; }
    /// <summary>
    /// The same collection instance is kept for bindings, and Apply clears and refills it rather
    /// than replacing it.
    /// </summary>
    public ObservableCollection<PelbeRix.Core.Security.SecuritySignal> Signals { get; } = [];
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string version = "";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(InstallerText))]
    private string installer = "";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(CertificateText))]
    private string certificate = "";

    /// <summary>
    /// Evidence behind the verdict.
    /// </summary>
    public PelbeRix.Core.Security.TrustAssessment Trust { get; set; } = PelbeRix.Core.Security.TrustAssessment.None;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string badge = "Temiz";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string headline = "";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string summary = "";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string layers = "Katalog";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(Sha256Text))]
    private string sha256 = "";

    /// <summary>
    /// Display formatting of the digest, refreshed through the notification declared on sha256.
    /// </summary>
    public string Sha256Text => PelbeRix.Core.Security.ApkDigest.Display(Sha256);

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(HasRemoval))]
    private string removalText = "";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(HasRemovalDetail))]
    private string removalDetail = "";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string removalTone = "muted";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool isRemoving;
    /// <summary>
    /// The removal panel shows only while RemovalText is non-empty, and the detail panel works the
    /// same way with RemovalDetail.
    /// </summary>
    public bool HasRemoval => RemovalText.Length > 0;
    public bool HasRemovalDetail => RemovalDetail.Length > 0;
    public bool IsThreat => Level == PelbeRix.Core.Security.ScanLevel.Critical;
    public bool IsReview => Level == PelbeRix.Core.Security.ScanLevel.Suspicious;
    /// <summary>
    /// Blank or whitespace-only values fall back to a placeholder, and CertificateText does the
    /// same.
    /// </summary>
    public string InstallerText => string.IsNullOrWhiteSpace(Installer) ? "Bilinmiyor" : Installer;
    public string CertificateText => string.IsNullOrWhiteSpace(Certificate) ? "Yok" : Certificate;
    /// <summary>
    /// The property pattern fails on a null Decision or a null or empty label, so both cases give a
    /// dash.
    /// </summary>
    public string BasisText => Decision?.BasisLabel is { Length: > 0 } b ? b : "—";
    /// <summary>
    /// A technician-reported basis overrides the confidence level. A null Decision or an unlisted
    /// confidence reaches the default arm.
    /// </summary>
    public string ConfidenceText => Decision?.Basis == DetectionBasis.TechnicianReported
        ? "Kayıt güveni: teknisyen beyanı (bağımsız tespit değil)"
        : Decision?.Confidence switch
    {
        Confidence.High => "Güven: Yüksek",
        Confidence.Medium => "Güven: Orta",
        Confidence.Low => "Güven: Düşük",
        _ => "Güven: Belirlenmedi",
    };
    public PelbeRix.Core.Security.SecurityFacts? Facts { get; set; }

    // Shown when the APK content could not be analyzed (fetch or parse failure).
    public const string LimitedNote = " APK içeriği taranamadı; imza doğrulaması tek başına tam zararsızlık kanıtı değildir.";

    // Shown when the APK was measurably too large to scan within budget, so
    // the badge is signature-only without signalling an *analysis* failure.
    public const string TooLargeNote = " APK içeriği boyut sınırını (256 MB) aştığı için TARANMADI; sonuç yalnızca imza doğrulamasına dayanır, içerik tarandı anlamına gelmez.";

    // Shown for any other limited analysis: foreground ad behaviour could not be measured.
    public const string AdUnmeasuredNote = " Kullanım geçmişi okunamadığı için uygulama dışı reklam davranışı ölçülemedi; reklam yokluğu kanıtlanmadı.";

    /// <summary>
    /// Limited analysis is reported only for Clean rows, and any other level gives false whatever
    /// the decision says.
    /// </summary>
    public bool LimitedAnalysis => Level == PelbeRix.Core.Security.ScanLevel.Clean
        ? Decision?.LimitedAnalysis == true
        : false;

    /// <summary>
    /// True only when the APK content itself was not analyzed (fetch or
    /// parse failure): this gates the "cannot verify" banner. A too-large
    /// APK or an unmeasured foreground-ad gap also sets LimitedAnalysis but
    /// must NOT claim scan completion failed, so the banner stays off for those.
    /// </summary>
    public bool ApkAnalysisMissing => Level == PelbeRix.Core.Security.ScanLevel.Clean
        ? Decision?.Gaps.Any(gap => gap.IsApkAnalysisFailure) ?? false
        : false;

    /// <summary>
    /// Level is set first, and the badge and summary are then derived from the verdict itself. Each
    /// suffix is added only if absent, so re-applying a row's own ToVerdict result is stable. For
    /// example, a Clean limited technician verdict gets a badge ending in the limited suffix
    /// followed by the technician suffix; applied again, the badge already contains the first
    /// suffix and ends with the second, so neither is added twice.
    /// </summary>
    public void Apply(PelbeRix.Core.Security.SecurityVerdict verdict)
    {
        Level = verdict.Level;
        var limited = verdict.Level == PelbeRix.Core.Security.ScanLevel.Clean && verdict.Decision?.LimitedAnalysis == true;
        // Only a Clean verdict with limited analysis gets this suffix. The Contains check keeps it
        // single when a verdict from ToVerdict, which may end in " · teknisyen", is applied again.
        Badge = limited && !verdict.Badge.Contains(" · sınırlı analiz", StringComparison.Ordinal)
            ? verdict.Badge + " · sınırlı analiz"
            : verdict.Badge;
        // The technician suffix is checked against the Badge just built, so it always lands after
        // the limited suffix.
        if (verdict.Decision?.Basis == DetectionBasis.TechnicianReported && !Badge.EndsWith(" · teknisyen", StringComparison.Ordinal))
        {
            Badge += " · teknisyen";
        }
        Headline = verdict.Headline;
        // The note is chosen in priority order: the too-large gap first, then any APK analysis
        // failure, and otherwise the unmeasured-ad note. The note is used only when the verdict is
        // limited.
        var notice =
            verdict.Decision?.Gaps.Any(gap => gap.Code == AnalysisGapCode.ApkTooLargeToScan) == true
                ? TooLargeNote
            : verdict.Decision?.Gaps.Any(gap => gap.IsApkAnalysisFailure) == true
                ? LimitedNote
                : AdUnmeasuredNote;
        // The constants start with a space, so the check searches for the trimmed text; a summary
        // that already carries the note does not get it again.
        Summary = limited && !verdict.Summary.Contains(notice.Trim(), StringComparison.Ordinal)
            ? verdict.Summary + notice
            : verdict.Summary;
        // Decision is assigned after Badge and Summary, and its setter refreshes ConfidenceText
        // and BasisText.
        Decision = verdict.Decision;
        Signals.Clear();
        foreach (var s in verdict.Signals) Signals.Add(s);
    }

    /// <summary>
    /// Badge and Summary already carry any added suffixes and notes, and Signals is copied into a
    /// new list, so the verdict does not share the row's collection.
    /// </summary>
    public PelbeRix.Core.Security.SecurityVerdict ToVerdict()
        => new(Level, Badge, Headline, Summary, Signals.ToList(), Decision);
}

public sealed class SpecLine
{
    /// <summary>
    /// Tone defaults to "text" when the caller gives none.
    /// </summary>
    public SpecLine(string label, string value, string tone = "text") { Label = label; Value = value; Tone = tone; }
    public string Label { get; }
    public string Value { get; }
    public string Tone { get; }
}

public partial class CheckRow(PelbeRix.Core.Security.DeviceCheck check) : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Every property passes straight through to the wrapped check and raises no change
    /// notifications, so changed check data needs a new row.
    /// </summary>
    public PelbeRix.Core.Security.DeviceCheck Check { get; } = check;
    public string Key => Check.Key;
    public string Title => Check.Title;
    public string Value => Check.Value;
    public PelbeRix.Core.Security.CheckState State => Check.State;
    public string Detail => Check.Detail;
    public string Advice => Check.Advice;
    public bool CanFix => Check.CanFix;
    /// <summary>
    /// Whitespace-only advice or detail counts as absent, which hides its section.
    /// </summary>
    public bool HasAdvice => !string.IsNullOrWhiteSpace(Check.Advice);
    public bool HasDetail => !string.IsNullOrWhiteSpace(Check.Detail);

    // Drilldown state of the row.
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool open;
}

public sealed partial class StageRow(string name) : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public string Name { get; } = name;
    /// <summary>
    /// A new stage starts in the "wait" state with empty detail.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string state = "wait";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string detail = "";
}

public sealed class LogRow
{
    public LogRow(string channel, string text, string tone, int repeat = 1)
    {
        // The timestamp is the local time when the row is created, not when it is displayed.
        Time = DateTime.Now.ToString("HH:mm:ss");
        Channel = channel;
        BaseText = text;
        Tone = tone;
        // A repeat of 1 or less shows the plain text, while 3 shows the text followed by "(×3)".
        Repeat = repeat;
    }
    public string Time { get; }
    public string Channel { get; }
    public string BaseText { get; }
    public string Tone { get; }
    public int Repeat { get; }
    // Repeats show as a count, never a second row.
    public string Text => Repeat > 1 ? $"{BaseText}  (×{Repeat})" : BaseText;
}

public sealed class HistoryRow
{
    public HistoryRow(string line) { Line = line; }
    public string Line { get; }
}
