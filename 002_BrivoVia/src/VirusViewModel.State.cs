/*
 * Builds the scanner's view model: the constructor takes the adb client from the service provider,
 * loads the trusted package set from disk, sets every bindable string to a starting value and
 * wires two DispatcherTimers. The 2-second device watch is started at once and a first
 * WatchDeviceAsync is also queued, so a phone is probed without waiting for the first tick. The
 * fields hold the per-phone state that later scan steps fill in and WriteDebugReport reads, and
 * the observable collections are what the window binds to.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using PelbeRix.Core.Abstractions;
using PelbeRix.Core.Security;

namespace BrivoVia;

public partial class VirusViewModel : ObservableObject
{
    /// <summary>
    /// The view model runs over the services of AddPelbeRix; the adb bridge is the registered
    /// IAdbClient.
    /// </summary>
    public VirusViewModel(IServiceProvider services)
    {
        // GetRequiredService throws if no IAdbClient is registered, so the view model cannot be
        // built without the adb bridge.
        _adb = services.GetRequiredService<IAdbClient>();
        // LoadSafe gives an empty set when the file is missing or unreadable, so construction does
        // not fail on disk errors.
        _safe = LoadSafe();
        // The non-nullable bound strings start as "" so bindings never see null before the first
        // device read.
        DeviceModelCode = "";
        DeviceFactsText = "";
        AdbText = "";
        MarketName = "";
        AndroidText = "";
        Status = "Telefonu USB kablosuyla bağlayın ve USB hata ayıklamayı açın.";
        ProgressText = "";
        Query = "";
        Filter = "all";
        View = "view-full";
        PromptTitle = "";
        PromptBody = "";
        // Only the handler is attached here; the overlay timer is not started in the constructor.
        _overlayBeat.Tick += (_, _) => PulseOverlay();
        // DispatcherTimer does not wait for an async handler, so a tick can start a new probe
        // while the previous one is still awaiting.
        _deviceWatch.Tick += async (_, _) => await WatchDeviceAsync();
        // The first tick fires only after 2 seconds; the queued call below covers the time before
        // it.
        _deviceWatch.Start();
        // Built before the dispatcher runs: the first probe is queued to it, so its awaits resume on
        // the window thread.
        _ = _ui.InvokeAsync(WatchDeviceAsync);
    }

    private readonly IAdbClient _adb;

    // Uygulamanın kendi dosyaları (simgeler, güvenilenler, tarama raporları) araçlarla aynı klasörde.
    private readonly string _iconDir = Path.Combine(SetupKit.ToolsRoot, "icons");
    private readonly DispatcherTimer _overlayBeat = new() { Interval = TimeSpan.FromSeconds(4) };
    private readonly DispatcherTimer _deviceWatch = new() { Interval = TimeSpan.FromSeconds(2) };

    private string? _adbSerial;
    private string _rowsSerial = "";
    private int _epoch;
    private IReadOnlyDictionary<string, string>? _props;

    /// <summary>
    /// Read-only reference but a mutable set: entries are added or removed in place and written
    /// back by SaveSafe, with ordinal comparison from LoadSafe.
    /// </summary>
    private readonly HashSet<string> _safe;
    private readonly Dictionary<string, ImageSource> _icons = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PhoneApp> _phone = new(StringComparer.Ordinal);
    /// <summary>
    /// Reassignable, ordinal sets; _systemPackages is joined with _safe in Trusted.
    /// </summary>
    private HashSet<string> _playInstalled = new(StringComparer.Ordinal);
    private HashSet<string> _systemPackages = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts as an empty dictionary rather than null, so lookups work before any usage read.
    /// </summary>
    private IReadOnlyDictionary<string, AdShow> _adsAtStart = new Dictionary<string, AdShow>();
    // Empty coverage until the first usage read: "not measured", never "no ads".
    private UsageCoverage _usageCoverage = AdEvidence.Coverage("");
    private Dictionary<string, OverlayAttempt> _overlayOps = new();
    private AnalysisGap? _systemListGap;
    private AnalysisGap? _usageGap;
    private AnalysisGap? _popupGap;
    /// <summary>
    /// Starts as DeviceReport.Empty so WriteDebugReport can read Checks and ActiveSpam before any
    /// audit ran.
    /// </summary>
    private DeviceReport _device = DeviceReport.Empty;

    private bool _phoneReportMissing;
    private bool _adbOnlyMode;
    private bool _helperMayBeOpen;
    private string? _overlaySerial;
    private long _phoneProgressAt;
    private int _phoneProgressBusy;
    private int _deepTotal;
    private int _deepDone;
    private int _deepRunning;

    private CancellationTokenSource? _runtimeCts;
    private CancellationTokenSource? _scanAbort;
    private TaskCompletionSource<bool>? _ask;
    private PendingPrompt? _prompt;

    /// <summary>
    /// These five timing strings make up the debug report's timing block.
    /// </summary>
    private string _helperTimingText = "";
    private string _adbDiagText = "";
    private string _stageText = "";
    private string _deepTimingText = "";
    private string _fastScanText = "";

    public ObservableCollection<AppRow> Rows { get; } = [];
    public ObservableCollection<AppRow> Visible { get; } = [];
    public ObservableCollection<LogRow> Log { get; } = [];
    public ObservableCollection<LogRow> TechLog { get; } = [];
    public ObservableCollection<StageRow> Stages { get; } =
        [new("Telefon"), new("Uygulama listesi"), new("Telefon raporu"), new("Katalog ve güven"),
         new("Canlı gözlem"), new("APK içi analiz"), new("Sonuç")];
    public ObservableCollection<SpecLine> Specs { get; } = [];
    public ObservableCollection<CheckRow> DeviceChecks { get; } = [];
    public ObservableCollection<PushSite> Sites { get; } = [];
    public ObservableCollection<HistoryRow> History { get; } = [];
    public ObservableCollection<PelbeRix.Core.Detection.DeviceInfoItem> LinkInfo { get; } = [];
    public ObservableCollection<PelbeRix.Core.Detection.DeviceInfoItem> IdentityInfo { get; } = [];
    public ObservableCollection<PelbeRix.Core.Detection.DeviceInfoItem> SystemInfo { get; } = [];

    /// <summary>
    /// The toolkit's source generator implements this partial property and raises the change
    /// notification.
    /// </summary>
    [ObservableProperty]
    public partial string View { get; set; }

    [ObservableProperty]
    public partial bool ShowAllApps { get; set; }

    [ObservableProperty]
    public partial string? DeviceTitle { get; set; }

    [ObservableProperty]
    public partial string AndroidText { get; set; }
}
