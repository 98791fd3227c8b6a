/*
 * Scans an Android phone over ADB and drives the window's screens, prompts and progress. A scan
 * (LoadAsync) reads package, usage, overlay and security data, builds one AppRow per app from the
 * security engine's verdicts, then refines those rows with live runtime observation, in-APK
 * inspection and a second usage read. User commands (remove, mark safe, block notification sites,
 * apply fixes, delete APK files, reboot) share one gate: IsBusy plus an _epoch value captured at
 * start; work whose epoch is stale stops without touching state. A phone-side status overlay is
 * opened, pulsed and closed through PhoneStatusAsync. Observable properties raise change
 * notifications for the computed properties that depend on them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeRix.Core;
using PelbeRix.Core.Abstractions;
using PelbeRix.Core.Models;
using PelbeRix.Core.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelbeRix.Core.Detection;
using PelbeRix.Core.Diagnostics;
using PelbeRix.Core.Parsing;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using PelbeRix.Scan.Core;
using PelbeRix.Scan.Core.BrivoVia;
using PelbeRix.Scan.Core.BrivoVia.Engine;
using PelbeRix.Infrastructure.Adb;
using BrivoVia.Licensing.Client;
using BrivoVia.Licensing.Domain;
using System.Diagnostics.CodeAnalysis;
using System.Collections.ObjectModel;
using System.Text.Json;

namespace BrivoVia;

/// <summary>
/// Estado y comportamiento de la ventana: pantallas, prompts, progreso.
/// </summary>
public partial class VirusViewModel : ObservableObject
{
    /// <summary>
    /// Chip click handler: clears the search, picks the filter, switches to the full list and
    /// clears the selection.
    /// </summary>
    [RelayCommand]
    private void SetFilter(string? key)
    {
        string next = ResultFilter.Normalize(key);
        // Clearing the query already triggers ApplyFilter through OnQueryChanged, but with the old
        // filter; the explicit call at the end applies the new one.
        Query = "";
        // Clicking the chip that is already active switches the filter back to "all", so chips
        // behave as toggles; clicking "all" again leaves it on "all".
        Filter = Filter == next && next != "all" ? "all" : next;
        View = "view-full";
        ShowAllApps = true;
        Selected = null;
        // Needed even though Filter's change hook also filters, because when Filter keeps its
        // value that hook does not fire and the list would not refresh.
        ApplyFilter();
    }

    /// <summary>
    /// User-facing text for the score: it names the bands 80+, 50–79 and below 50, and says the
    /// score alone never causes a removal.
    /// </summary>
    public string ScoreMeaning =>
        "Puan; tehdit ve inceleme sonuçları, cihaz güvenlik ayarları ve reklam bildirimi gönderen sitelerden hesaplanan özet bir göstergedir (80+ güvenli, 50–79 dikkat, 50 altı riskli). Tek başına hiçbir uygulamanın kaldırılmasına neden olmaz; kaldırma yalnızca uygulamanın kendi kanıtına ve sizin onayınıza bağlıdır.";

    /// <summary>
    /// Command for the scan button; all guards and state handling live in LoadAsync.
    /// </summary>
    [RelayCommand]
    private async Task ScanAsync()
    {
        await LoadAsync();
    }

    /// <summary>
    /// Runs a reconnect attempt: nudges ADB when authorization is pending, probes for the device
    /// again, then reloads device info.
    /// </summary>
    [RelayCommand]
    private async Task RetryAsync()
    {
        // Ignored while another operation holds the busy flag, so a retry cannot overlap a scan or
        // removal.
        if (IsBusy) return;
        Write("Usb", NeedsAuth ? "Bağlantı yenileniyor. Telefonda USB hata ayıklama iznini onaylayın." : "Cihaz yeniden aranıyor.", "text");

        if (NeedsAuth)
        {
            // Only runs while the phone still needs to approve USB debugging; a failure is logged
            // as a warning and the probe still runs.
            try { await _adb.NudgeAsync(); }
            catch (Exception ex) { Write("Usb", "Bağlantı yenilenemedi: " + ex.Message, "warn"); }
        }

        await ProbeDeviceAsync();

        // Read after the probe, because ProbeDeviceAsync may have set or cleared the current
        // serial.
        var serial = _adbSerial;
        // Skipped if the probe left no device or started busy work of its own.
        if (serial is not null && !IsBusy)
            await RefreshDeviceInfoAsync(serial);
    }

    /// <summary>
    /// Removes the checked rows classed as Threat; RemoveSelectedAsync handles every other checked
    /// row, so the two commands never act on the same row.
    /// </summary>
    [RelayCommand]
    private async Task RemoveThreatsAsync()
    {
        var targets = Rows.Where(row => row.Selected && row.Level == ScanLevel.Threat).ToList();
        // The status message is set whenever nothing is sent to removal, including when busy.
        if (targets.Count == 0 || IsBusy) { Status = "Temizlenecek tehdit işaretli değil."; return; }
        // The true flag marks the removal as manual for RemovalPolicy and DeleteAsync.
        await RemoveGatedAsync(targets, true);
    }

    [RelayCommand]
    private async Task RemoveSelectedAsync()
    {
        // Complement of RemoveThreatsAsync: checked rows at any level other than Threat.
        var targets = Rows.Where(row => row.Selected && row.Level != ScanLevel.Threat).ToList();
        if (targets.Count == 0 || IsBusy) { Status = "Silinecek uygulama seçilmedi."; return; }
        await RemoveGatedAsync(targets, true);
    }

    /// <summary>
    /// Reboots the phone after confirmation, closing the phone overlay first.
    /// </summary>
    [RelayCommand]
    private async Task RebootAsync()
    {
        var serial = _adbSerial;
        // DeviceGone covers a missing serial, so the null-forgiving uses below rely on this guard.
        if (DeviceGone(serial) || IsBusy) return;
        if (!await AskAsync("Telefon yeniden başlatılacak", "Kablo takılı kalsın.")) return;

        IsBusy = true;
        // Captured so that only this run clears IsBusy; if _epoch moves on meanwhile, the newer
        // work owns the flag.
        int epoch = _epoch;
        try
        {
            // The overlay is closed before rebooting, because the helper cannot receive the close
            // once the phone goes down.
            await PhoneStatusAsync(serial!, "close");
            await _adb.RebootAsync(serial!);
            // Reboot is the step NeedsReboot asks for, so the flag is cleared once the command is
            // sent.
            NeedsReboot = false;
            Status = "Telefon yeniden başlatılıyor.";
            Write("Usb", "Telefon yeniden başlatılıyor.", "ok");
        }
        catch (Exception ex) { Write("Usb", ex.Message, "bad"); }
        finally { if (epoch == _epoch) IsBusy = false; }
    }

    /// <summary>
    /// Marks apps as safe by the user: their package names go into the safe set, which is saved,
    /// and each row is re-evaluated with user trust.
    /// </summary>
    [RelayCommand]
    private void MarkSafe()
    {
        var marked = Rows.Where(row => row.Selected).ToList();
        // Falls back to the highlighted row when no checkbox is ticked.
        if (marked.Count == 0 && Selected is not null) marked.Add(Selected);
        if (marked.Count == 0) { Status = "Önce listeden uygulama işaretle."; return; }

        foreach (var row in marked)
        {
            _safe.Add(row.PackageName);
            // Re-evaluation uses TrustAssessment.User, so the new verdict reflects the user's
            // decision; LoadAsync later reads the same set through _safe.Contains when it assesses
            // trust.
            row.Apply(SecurityEngine.Evaluate(Facts(row), TrustAssessment.User));
            // Unchecked so a following removal command does not pick the app up.
            row.Selected = false;
        }
        // Saved once after the loop, then counts and the filtered list are rebuilt so chips and
        // totals match the new levels.
        SaveSafe();
        Recount();
        ApplyFilter();
        Status = "İşaretlenenler bir daha tehdit sayılmayacak.";
        Write("Sonuç", Status, "ok");
    }

 /// <summary>
 /// Full scan pipeline. Stages 0–6 are reported in order: device read, package list, phone report,
 /// catalog and trust verdicts, live observation, in-APK analysis, summary. Every await after the
 /// package list is followed by an epoch check before the results are used, so a disconnect
 /// mid-scan leaves the rows untouched.
 /// </summary>
 private async Task LoadAsync()
 {
  var serial=_adbSerial;
  // ScanLicensed is checked last, only when a device is present and nothing else is running.
  if(DeviceGone(serial) || IsBusy || !ScanLicensed())return;
  // _rowsSerial records which phone the rows belong to; other commands compare it with the current
  // serial before acting on the rows.
  IsBusy=true;Progress=5;ProgressText="Tarama";var epoch=_epoch;_rowsSerial=serial!;Write("Tarama","Tarama başladı.","text",false,false);
  ResetStages();Stage(0,"run","okunuyor");
  var stages=new StageClock();
  // Diagnostic counters and texts are cleared so the summary written at the end covers only this
  // scan.
  AdbDiagnostics.Reset();
  _helperTimingText="";_adbDiagText="";
  _stageText="";_deepTimingText="";_fastScanText="";
  Write("Tarama","Kural kümesi 2026.10.r10.7.","text",true,false);
  try
  {
   ProgressText="Telefon okunuyor";
   // Both flags are reset here and may be set again by ReadPhoneAsync when the helper report is
   // missing or only ADB can be used.
   _phoneReportMissing=false;
   _adbOnlyMode=false;
   await ReadSpecsAsync(serial!);WriteDeviceSummary(serial!);
   Progress=10;
   // The third-party package list is awaited first because its size drives progress and stage
   // text; the four reads below start together and are awaited one by one.
   var lines=await _adb.ListThirdPartyPackagesAsync(serial!,CancellationToken.None);
   if(epoch!=_epoch)return;
   Progress=15;ProgressText="Paket listesi alındı";
   Write("Tarama","Kullanıcı uygulamaları listelendi.","text",true,false);
   var catalogTask=_adb.ReadPackageCatalogAsync(serial!,CancellationToken.None);
   var systemTask=_adb.ListSystemPackagesAsync(serial!,CancellationToken.None);
   var usageTask=_adb.ReadDumpAsync(serial!,"usagestats",CancellationToken.None);
   var overlayTask=_adb.ReadProbeAsync(serial!,"overlay",CancellationToken.None);
   // Stays null if the system package read fails; the await at stage 2 then starts the device
   // refresh itself.
   Task? deviceTask=null;
   // Returns null when no ADB executable is found; RuntimeCoreAsync treats null as "no
   // observation".
   var runtimeTask=StartRuntimeObservation(serial!);
   var catalog=await catalogTask;
   var labels=PackageGuard.ReadLabels(catalog);
   var behaviors=PackageGuard.ReadBehaviors(catalog);
   var installed=SecurityEngine.ReadInstalled(catalog);
   // Apps whose recorded installer is the Play Store package; the set is kept in a field for use
   // outside this method.
   _playInstalled=installed.Where(pair=>pair.Value.Installer=="com.android.vending").Select(pair=>pair.Key).ToHashSet(StringComparer.Ordinal);
   try
   {
    var systemLines=await systemTask;
    _systemPackages=PackageGuard.ParsePackageNames(systemLines);
    // Device security refresh starts only after the system list is in, running while usage and
    // overlay data are parsed.
    deviceTask=RefreshDeviceAsync(serial!,true);
    _systemListGap=null;
    // An empty list is recorded as an analysis gap rather than treated as "no system apps".
    if(_systemPackages.Count==0)
    {
     _systemListGap=AnalysisGap.Note(AnalysisGapCode.SystemAppListUnavailable,"Sistem paket listesi boş geldi; sistem uygulaması ayrımı yapılamadı.");
     Write("Analiz","Sistem uygulaması listesi alınamadı; sistem uygulaması ayrımı sınırlı.","warn",true,false);
    }
   }catch(Exception ex)
   {
    // On failure the field gets an empty ordinal set, so later lookups work and the system-app
    // loop below adds nothing.
    _systemPackages=new HashSet<string>(StringComparer.Ordinal);
    _systemListGap=AnalysisGap.Note(AnalysisGapCode.SystemAppListUnavailable,"Sistem paket listesi alınamadı: "+ex.Message);
    Write("Analiz","Sistem uygulaması listesi alınamadı; sistem uygulaması ayrımı sınırlı.","warn",true,false);
    Write("Analiz","Sistem paket listesi hatası: "+ex.Message,"warn",true,false);
   }
   // Gaps reset and coverage is built from an empty dump, so a failed read leaves HasEvents false
   // and the end-of-scan warning fires.
   _usageGap=null;_popupGap=null;_usageCoverage=AdEvidence.Coverage("");
   IReadOnlyDictionary<string,AdShow> ads=new Dictionary<string,AdShow>();
   try
   {
    var usage=await usageTask;
    // _adsAtStart keeps this first reading; MergeLateUsageAsync compares a second reading against
    // it.
    ads=AdEvidence.Read(usage);_adsAtStart=ads;
    _usageCoverage=AdEvidence.Coverage(usage);
    // Counts apps with at least one qualified ad event; a null Summary counts as neither shown nor
    // suppressed.
    var showed=ads.Count(pair=>pair.Value.Summary?.QualifiedEvents>0);
    var suppressed=ads.Sum(pair=>pair.Value.Summary?.BenignEvents??0);
    Write("Analiz",_usageCoverage.HasEvents?UsageCoverageText(_usageCoverage):"Kullanım geçmişi boş; reklam davranışı ölçülemedi.",_usageCoverage.HasEvents?"text":"warn",true,false);
    // A dump with no events is a gap, and the note says explicitly that it does not mean no ads.
    if(!_usageCoverage.HasEvents)_usageGap=AnalysisGap.Note(AnalysisGapCode.UsageHistoryEmpty,"Kullanım geçmişinde hiç uygulama açılış olayı yok; uygulama dışı reklam davranışı ölçülemedi. \"Reklam gözlenmedi\" anlamına gelmez.");
    else Write("Analiz",showed==0?"Bu aralıkta normal uygulamadayken açılan reklam yok."+(suppressed>0?$" ({suppressed} olay başlatıcı/bildirim/kilit ekranı kaynaklı, sayılmadı.)":""):$"{showed} uygulama başka bir uygulamadayken reklam açmış (tekrar ve çeşitlilik ayrıca değerlendirilir).",showed==0?"text":"warn",true,false);
    var sdk=_props?.GetValueOrDefault("ro.build.version.sdk");
    var support=AndroidSupport.For(AndroidSupport.ParseSdk(sdk));
    // Whether pop-up behaviour can be judged depends both on usage coverage and on the Android
    // release having task-root support.
    _popupGap=AdEvidence.PopupGapFor(_usageCoverage,support.HasTaskRoot);
    // Logged as a warning, and shown in the main log, whenever behaviour measurement is not fully
    // supported on this release.
    Write("Analiz",$"Android {support.Release} (API {support.Sdk}): davranış ölçümü {support.CapabilityLabel.ToLowerInvariant()}, {support.TestLabel.ToLowerInvariant()}. "+AndroidSupport.VendorNote(_props?.GetValueOrDefault("ro.product.manufacturer"),_props?.GetValueOrDefault("ro.product.brand")),support.Behavior==Capability.Supported?"text":"warn",support.Behavior==Capability.Supported,false);
   }catch(Exception ex)
   {
    _usageGap=AnalysisGap.Note(AnalysisGapCode.UsageHistoryEmpty,"Kullanım geçmişi okunamadı; uygulama dışı reklam kanıtı değerlendirilemedi: "+ex.Message);
    Write("Analiz","Kullanım geçmişi okunamadı; reklam davranışı ölçülemedi.","warn",false,false);
    Write("Analiz","Kullanım geçmişi hatası: "+ex.Message,"warn",true,false);
   }
   // Starts empty so a failed overlay query leaves no stale entries from a previous scan.
   _overlayOps=new Dictionary<string,OverlayAttempt>();
   try
   {
    var ops=await overlayTask;
    _overlayOps=OverlayAttempts.Parse(ops);
    // A dump is treated as recognised only if it has an '@' and mentions SYSTEM_ALERT_WINDOW or
    // "No operations"; anything else logs that the overlay state could not be checked.
    if(!ops.Contains('@')||(!ops.Contains("SYSTEM_ALERT_WINDOW",StringComparison.Ordinal)&&!ops.Contains("No operations",StringComparison.Ordinal)))Write("Analiz","Ekran üstü pencere durumu kontrol edilemedi (bu cihazın kaydı tanınmadı).","warn",false,false);
    var rejected=_overlayOps.Count(pair=>pair.Value.RecentlyRejected);
    // Rejected overlay attempts are logged as information only; the message says they do not count
    // as shown ads.
    if(rejected>0)Write("Analiz",$"{rejected} uygulama son 24 saatte ekran üstü pencere açmayı denedi; Android izin olmadığı için engelledi (gösterilmiş reklam sayılmaz; temiz uygulamalarda da görülür).","text",true,false);
   }catch(Exception ex)
   {
    Write("Analiz","Ekran üstü pencere durumu kontrol edilemedi.","warn",false,false);
    Write("Analiz","Ekran üstü pencere sorgusu hatası: "+ex.Message,"warn",true,false);
   }
   stages.Mark("liste+kullanım");
   Stage(0,"done",string.IsNullOrWhiteSpace(DeviceTitle)?"tamam":DeviceTitle!);
   Stage(1,"done",lines.Count+" uygulama");
   Stage(2,"run","telefondan alınıyor");
   ProgressText="Kontrol";
   // Waits for the refresh started earlier, or starts it now when the system list read failed
   // before it was launched.
   await(deviceTask??RefreshDeviceAsync(serial!,true));
   stages.Mark("cihaz kontrolleri");
   Progress=30;
   // The phone helper's per-app report; null when it could not be read, in which case
   // _phoneReportMissing or _adbOnlyMode tell the cases apart.
   var phone=await ReadPhoneAsync(serial!,epoch,lines.Count);
   stages.Mark("uygulama raporu");
   Stage(2,_phoneReportMissing?"warn":"done",_phoneReportMissing?"alınamadı (liste cihaz dökümünden)":phone!=null?phone.Count+" rapor":"0 rapor");
   Stage(3,"run","katalog ve güven kontrolü");
   if(epoch!=_epoch)return;
   // _phone holds only this scan's report, so a null report leaves it empty rather than keeping
   // entries from an earlier scan.
   _phone.Clear();if(phone!=null){foreach(var item in phone)_phone[item.PackageName]=item;}
   // Filled only in ADB-only mode; empty otherwise, so the lookups below simply miss.
   var shellInfo=new Dictionary<string,ShellAppInfo>(StringComparer.Ordinal);
   // ADB label reading runs only when there is no helper report and the scan fell back to ADB-only
   // mode.
   if(phone==null&&_adbOnlyMode)
   {
    // Helper yoksa ad ve simge ADB ile okunur; APK indirilmez, kuruluma karışmaz.
    var wanted=lines.Select(item=>PackageGuard.TryParse(item,out var name,out _)?name:"").Where(item=>item.Length>0).ToList();
    foreach(var info in await _adb.ReadShellLabelsAsync(serial!,wanted,CancellationToken.None))shellInfo[info.Package]=info;
    Write("Tarama",$"Uygulama adları telefondan APK kurmadan okundu ({shellInfo.Count}/{wanted.Count}).","text",true,false);
   }
   Progress=56;
   // Rows are cleared on the UI thread; new rows are added there too, one by one, so the list
   // fills as the loop runs.
   OnUi(()=>Rows.Clear());
   int index=0;var listed=new HashSet<string>(StringComparer.Ordinal);
   foreach(var item in lines)
   {
    index++;
    // Unparseable lines and repeated package names are skipped; the first occurrence wins.
    if(!PackageGuard.TryParse(item,out var name,out var path)||!listed.Add(name))continue;
    // A package with the scanner's own name is dropped only when IsOwnScannerAsync confirms it at
    // that path.
    if(name=="com.pelberix.scan" && await IsOwnScannerAsync(serial!,path))continue;
    _phone.TryGetValue(name,out var phoneApp);
    labels.TryGetValue(name,out var fallback);
    behaviors.TryGetValue(name,out var behavior);
    installed.TryGetValue(name,out var signal);
    shellInfo.TryGetValue(name,out var shell);
    // Ad yedek sırası: telefon raporu > ADB ile okunan ad > katalog etiketi > paket adı.
    var label=First(phoneApp?.Label,shell?.Label,fallback,Pretty(name));
    // Installer comes from the helper report only when it says the installer is known; otherwise
    // from the catalog signal, else empty.
    var row=new AppRow(name,phoneApp?.ApkPath??path,label){Version=First(phoneApp?.Version,shell?.Version,signal?.Version),Installer=phoneApp?.InstallerKnown==true?phoneApp.Installer:signal?.Installer??"",Certificate=phoneApp?.Certificate??"",Sha256=ApkDigest.First(phoneApp?.Sha256)};
    // Helper icon first, ADB-read icon second; the chosen text is what gets cached.
    var iconData=string.IsNullOrEmpty(phoneApp?.IconBase64)?shell?.IconBase64:phoneApp.IconBase64;
    // A decoded icon is saved for later scans; when decoding yields nothing, the icon cached by an
    // earlier scan is used instead.
    var ico=Decode(iconData);
    if(ico!=null)SaveIcon(name,iconData); // Uygulamanın kendi simgesi bulunursa kaydedilir.
    else ico=LoadCachedIcon(name); // Bu kez bulunamazsa daha önceki bulunan simge kullanılır.
    if(ico!=null){row.Icon=ico;_icons[name]=ico;}
    ads.TryGetValue(name,out var ad);
    // FromPlay is false when the facts leave the Play Store origin unknown.
    var facts=Facts(row,phoneApp,behavior,signal,ad);row.FromPlay=facts.FromPlayStore.GetValueOrDefault();
    // Trust takes the user's safe list into account, so apps marked safe keep that trust on every
    // rescan.
    var trust=TrustPolicy.Assess(facts,_trust,_safe.Contains(name));
    var verdict=SecurityEngine.Evaluate(facts,trust);
    row.Facts=facts;row.Trust=trust;row.Apply(verdict);
    // Derin tarama geçti mi işareti başlangıçta; dosya incelemesi sonunda ayarlanır.
    row.Layers=DeepScan.Layers(verdict,false);
    row.Selected=false;
    // Rows without any icon get a generated one on the UI thread just before being shown.
    OnUi(()=>{if(row.Icon==null)row.Icon=FallbackIcon.Create(row.Name,row.PackageName);Rows.Add(row);});
    // Progress covers 56 to 68 during this loop and updates every 25 lines; for example index 50
    // of 200 gives 56 + 12·50/200 = 59.
    if(index%25==0)Progress=56+(int)(12.0*index/Math.Max(1,lines.Count));
   }
   // Ön yüklü/sistem uygulamaları kullanıcı paket listesinde yoktur; katalogda
   // ürün politikası olarak ada göre eşleşirse listeye katılır.
   foreach(var systemName in _systemPackages.OrderBy(item=>item,StringComparer.Ordinal))
   {
    // A system package already present as a user row is not added twice.
    if(Rows.Any(item=>item.PackageName==systemName))continue;
    var catalogSystem=ThreatCatalog.Current.FindMatch(systemName,null,null,null);
    // Only catalog matches made by package name on a POLICY entry qualify; other matches on system
    // packages are ignored.
    if(catalogSystem==null||catalogSystem.Basis!=ThreatMatchBasis.Name||catalogSystem.Entry?.Type!="POLICY")continue;
    labels.TryGetValue(systemName,out var systemLabel);
    installed.TryGetValue(systemName,out var systemSignal);
    var systemRow=new AppRow(systemName,"",First(systemLabel,Pretty(systemName))){Version=First(systemSignal?.Version),Installer=systemSignal?.Installer??""};
    // The record copy sets IsSystemApp, which the engine sees when evaluating.
    var systemFacts=Facts(systemRow,null,null,systemSignal,null) with {IsSystemApp=true};
    var systemTrust=TrustPolicy.Assess(systemFacts,_trust,false);
    systemRow.Facts=systemFacts;systemRow.Trust=systemTrust;
    systemRow.Apply(SecurityEngine.Evaluate(systemFacts,systemTrust));
    // System rows get the "Katalog" layer and are never checked, since they are not meant for
    // removal.
    systemRow.Layers="Katalog";systemRow.Selected=false;
    systemRow.Icon=FallbackIcon.Create(systemRow.Name,systemName);
    OnUi(()=>Rows.Add(systemRow));
    Write("Karar",systemName+": ön yüklü paket, katalogda ürün politikası olarak listeli (sistem uygulaması; kaldırma önerilmez).","muted",true,false);
   }
   if(epoch!=_epoch)return;
   stages.Mark("ön karar");
   Stage(3,"done",$"{Rows.Count} satır · {Rows.Count(row=>row.Level==ScanLevel.Bad)} tehdit · {Rows.Count(row=>row.Level==ScanLevel.Warn)} incele");
   Stage(4,"run","canlı gözlem sonucu bekleniyor");
   // Merges runtime observation into the rows built above; it must run after them, because it
   // looks rows up by package name.
   await RuntimeCoreAsync(runtimeTask,epoch);
   stages.Mark("canlı gözlem");
   Stage(4,"done","tamamlandı");
   if(epoch!=_epoch)return;
   // Tells the phone overlay that in-APK analysis has started; -1 counts mean no numeric progress.
   await PhoneStatusAsync(serial,"scan","APK içi analiz",-1,-1);
   Stage(5,"run","başlıyor");
   // Deep inspection comes after runtime merging so the planner sees the runtime-adjusted
   // decisions.
   await InspectDeepAsync(serial!,epoch);
   stages.Mark("APK içi analiz");
   // Runs last so events produced during the whole scan are compared with the first usage reading.
   await MergeLateUsageAsync(serial,epoch);
   stages.Mark("geç olay okuması");
   Stage(5,"done",string.IsNullOrWhiteSpace(_deepTimingText)?"tamamlandı":"tamamlandı");
    Write("Analiz","Güvenlik analizi tamamlandı.","text",false,false);
    _stageText=stages.Format();
    Write("Tarama","Aşama süreleri (ölçülen): "+_stageText,"muted",true,false);
    _adbDiagText=AdbDiagnostics.Format(8);
    Write("Tarama",_adbDiagText,"muted",true,false);
    if(_helperTimingText.Length>0)Write("Tarama",_helperTimingText,"muted",true,false);
    if(epoch!=_epoch)return;
    // Run on the UI thread with the catalog labels from this scan.
    OnUi(()=>MarkDroppers(labels));
   // HasScore turns on the score screens; Recount fills the counters the status text below reads.
   HasScore=true;Recount();
   // One decision line per row, highest level first and then by package name, so the technical log
   // has a stable order.
   foreach(var row in Rows.OrderByDescending(item=>item.Level).ThenBy(item=>item.PackageName,StringComparer.Ordinal))
   {
    var decision=row.Decision;
    if(decision==null)continue;
    // Each gap is listed by code, with "!" added when it blocks the decision.
    var gaps=decision.Gaps.Count==0?"analiz tam":"boşluk: "+string.Join("/",decision.Gaps.Select(gap=>gap.Code.ToString()+(gap.Blocking?"!":"")));
    Write("Karar",$"{row.PackageName} → {decision.Class} · dayanak {decision.Basis} · güven {decision.Confidence} · eylem {decision.Action} · {gaps}",row.Level==ScanLevel.Bad?"bad":row.Level==ScanLevel.Warn?"warn":"muted",true,false);
   }
   var autoSelect=Prefs.Get().AutoSelectThreats;
   // Rows are checked only if the preference is on, the row is Bad and RemovalPolicy allows
   // selecting it automatically.
   OnUi(()=>{foreach(var row in Rows.Where(row=>autoSelect && row.Level==ScanLevel.Bad && RemovalPolicy.IsAutoSelectable(row.Decision)))row.Selected=true;});
   WriteDebugReport();
   OnUi(ApplyFilter);
   Progress=100;ProgressText=_phoneReportMissing?"Tarama eksik tamamlandı":"Tarama bitti";
   var reported=_device.ActiveSpam.Count;
    // With 2 threats, 1 review, 1 PUA and 3 reported sites the text reads "2 tehdit, 1 inceleme (1
    // Adware/PUA), 3 reklam sitesi."; a missing phone report replaces it with an
    // incomplete-results message.
    Status=_phoneReportMissing?$"Telefon raporu alınamadı; sonuçlar eksik ({ThreatCount} tehdit, {ReviewCount} inceleme). Telefon ekranı açıkken ‘Tara’ ile yeniden deneyin.":(ThreatCount==0 && ReviewCount==0 && reported==0?"Güvenlik sorunu tespit edilmedi.":$"{ThreatCount} tehdit, {ReviewCount} inceleme"+(PuaCount>0?$" ({PuaCount} Adware/PUA)":"")+(reported>0?$", {reported} reklam sitesi.":"."));
    if(UncheckedCount>0)Status+=$" {UncheckedCount} uygulama kontrol edilemedi.";
   if(_adbOnlyMode)Status+=" Yalnızca ADB ile tarandı (telefon yardımcısı kurulamadı): APK'lar bilgisayarda analiz edildi; adlar ve PNG simgeler APK kurmadan okundu, bazı simgeler harf olarak gösterilebilir.";
   if(ThreatCount>0)Status+=" Dayanak: "+ThreatBasisText(Rows.Where(row=>row.Level==ScanLevel.Bad).Select(row=>row.Decision?.Basis??DetectionBasis.None))+".";
   // Rows whose APK content could not be analysed; up to six names are listed in the log.
   var incomplete=Rows.Count(row=>row.ApkAnalysisMissing);
   if(incomplete>0)
   {
    var names=string.Join(", ",Rows.Where(row=>row.ApkAnalysisMissing).Select(row=>row.Name).Take(6));
    Write("Analiz",$"{incomplete} uygulamanın içeriği taranamadı ({names}); imza doğrulandığı için sınırlı analizle temiz gösteriliyor.","warn",true,false);
   }
   if(!_usageCoverage.HasEvents)
   {
    // Uygulama dışı reklamların ölçülemediği cihazlarda durumu gizleme.
    Write("Analiz","Kullanım geçmişi boş; reklam davranışı ölçülemedi.","warn",true,false);
   }
   // The scan summary is remembered for this serial together with the reported site count.
   RememberScan(serial!,reported);
   Stage(6,"done",$"{ThreatCount} tehdit · {ReviewCount} incele · {CleanCount} temiz"+(UncheckedCount>0?$" · {UncheckedCount} kontrol edilemedi":""));
   await PhoneStatusAsync(serial,"scan-done",ThreatCount+reported==0?"Tarama bitti":$"{ThreatCount} tehdit"+(reported>0?$", {reported} reklam sitesi":""),ThreatCount,-1);
   // Not awaited: the helper overlay closes after HelperCloseDelay unless other work has taken it
   // over by then.
   _=CloseHelperLaterAsync(serial,_epoch);
  }
  catch(Exception ex){if(epoch==_epoch){Status="Bağlantı koptu";Write("Usb",ex.Message,"bad",false,false);await PhoneStatusAsync(serial,"close","",-1,-1);}}
  finally{if(epoch==_epoch)IsBusy=false;}
 }

    /// <summary>
    /// Reads the helper's timing file and builds a one-line summary for the technical log.
    /// </summary>
    private async Task ReadHelperTimingAsync(string serial)
    {
        try
        {
            var text = await _adb.ReadScanFileAsync(serial, "files/scan/timing.json", CancellationToken.None);
            if (string.IsNullOrWhiteSpace(text)) return;
            using var doc = System.Text.Json.JsonDocument.Parse(text.Trim());
            var root = doc.RootElement;
            // A missing or non-integer field reads as 0; for example totalMs 12345 shows as 12.3
            // sn, and hashedBytes 52428800 shows as 50 MB.
            int L(string name) => root.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) ? n : 0;
            _helperTimingText = $"Yardımcı (telefon içi): {L("packages")} paket · toplam {L("totalMs") / 1000.0:0.0} sn · özet {L("hashMs") / 1000.0:0.0} sn ({L("hashedBytes") / 1048576.0:0} MB, {L("hashedCount")} APK) · inceleme {L("inspectMs") / 1000.0:0.0} sn · simge {L("iconMs") / 1000.0:0.0} sn";
        }
        catch
        {
            // Zamanlama bir teşhis bilgisidir; okunamaması taramayı etkilemez.
        }
    }

    /// <summary>
    /// Starts live behaviour observation in the background and returns its task, or null when no
    /// ADB executable is available.
    /// </summary>
    private Task<IReadOnlyList<CorrelationReport>>? StartRuntimeObservation(string serial)
    {
        var adbPath = AdbClient.FindAdb();
        if (string.IsNullOrWhiteSpace(adbPath))
        {
            Write("Runtime", "Canlı davranış gözlemi yapılamadı: ADB bileşeni bulunamadı.", "warn", monitor: false);
            return null;
        }
        // Cancels an observation still running from a previous scan before replacing the token
        // source.
        _runtimeCts?.Cancel();
        // The observation cancels itself after five minutes; RuntimeCoreAsync reports that as a
        // time-limit stop.
        var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        _runtimeCts = cts;
        Write("Runtime", "Canlı davranış gözlemi başlatıldı.");
        var scanner = new DeviceScanner(new AdbClient(), (BrivoViaEngine?)null);
        // Task.Run keeps the observation off the UI thread; progress messages go straight into the
        // log.
        return Task.Run(() => scanner.ObserveAsync(
            adbPath, serial, new Progress<string>(message => Write("Runtime", message)), cts.Token,
            new PhoneWatch(TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(4))));
    }

    // Kullanım dökümü tarama bitiminde yeniden okunur; yalnızca tarama sırasında yeni olay oluşmuş
    // uygulamaların kararı güncellenir.
    private async Task MergeLateUsageAsync(string serial, int epoch)
    {
        // Skipped when the first usage read had no events, since there is nothing to compare
        // against.
        if (epoch != _epoch || _usageCoverage is not { HasEvents: true }) return;
        try
        {
            var current = AdEvidence.Read(await _adb.ReadDumpAsync(serial, "usagestats", CancellationToken.None));
            var updated = 0;
            var late = 0;
            // A copy is iterated because row updates are sent to the UI thread while this loop
            // runs.
            foreach (var row in Rows.ToList())
            {
                if (row.Facts is null || row.Decision is null || row.Trust is null) continue;
                _adsAtStart.TryGetValue(row.PackageName, out var before);
                current.TryGetValue(row.PackageName, out var after);
                // Only apps whose event counts changed since the first reading are re-evaluated.
                if (!LateUsageMerge.HasNewEvents(before, after)) continue;
                late++;
                var merged = LateUsageMerge.WithShows(row.Facts, after);
                var decision = SecurityEngine.Evaluate(merged, row.Trust).Decision;
                if (decision is null) continue;
                // LateUsageMerge.Apply returns the existing decision object when nothing should
                // change, which the reference check below relies on.
                var final = LateUsageMerge.Apply(row.Decision, decision);
                // Facts are updated even when the decision stays, so later evaluations see the
                // late events.
                row.Facts = merged;
                if (ReferenceEquals(final, row.Decision)) continue;
                updated++;
                var verdict = final.ToVerdict();
                OnUi(() => row.Apply(verdict));
            }
            // A warning, kept out of the monitor, when late events were found; plain text
            // otherwise.
            Write("Analiz", late == 0
                ? "Tarama sırasında yeni reklam/açılır pencere olayı oluşmadı (kullanım dökümü sonda yeniden okundu)."
                : $"Tarama sırasında {late} uygulamada yeni reklam/açılır pencere olayı kaydedildi; {updated} uygulamanın kararı güncellendi.",
                late == 0 ? "text" : "warn", monitor: late == 0);
        }
        catch (Exception ex)
        {
            // Ad geçmişi okunamadıysa tarama sırasındaki olaylar hiç değerlendirilmedi: bunu
            // net söyle (sessiz "0 olay" denmez).
            Write("Analiz", "Tarama sonunda kullanım dökümü yeniden okunamadı; tarama sırasındaki olaylar değerlendirilemedi.",
                "warn", monitor: false);
            Write("Analiz", "Geç olay okuması hatası: " + ex.Message, "warn");
        }
    }

    /// <summary>
    /// In ADB-only mode more apps may be analysed in depth than when the phone helper is present
    /// (100 against 40).
    /// </summary>
    private int DeepScanQuota() => _adbOnlyMode ? 100 : 40;

    /// <summary>
    /// Plans and runs in-APK analysis: some rows get a "not analysed" verdict, some a quick-check
    /// label, and the chosen rows are pulled and judged in parallel with one sequential retry for
    /// failures.
    /// </summary>
    private async Task InspectDeepAsync(string serial, int epoch)
    {
        if (!ScanLicensed()) return;
        var plan = DeepScanPlanner.Plan(
            Rows.Select(row => new DeepScanCandidate(row.PackageName, row.ApkPath, row.Decision)).ToList(),
            DeepScanQuota(), 50);
        var byPackage = new Dictionary<string, AppRow>(StringComparer.Ordinal);
        foreach (var row in Rows) byPackage.TryAdd(row.PackageName, row); // yinelenen pakette kilitlenme
        // Planned candidates are mapped back to rows through byPackage, which holds the first row
        // of each package name.
        var picked = plan.Selected.Select(candidate => byPackage[candidate.PackageName]).ToList();
        // Rows with no trust basis that may not be removed and that the planner cannot accept
        // (path or name not verifiable) are marked as not analysed and risky.
        var notEligible = Rows.Where(row =>
            row.Decision is { Context.Trust: TrustBasis.None }
            && !RemovalPolicy.IsRemovalAllowed(row.Decision)
            && !DeepScanPlanner.IsEligible(new DeepScanCandidate(row.PackageName, row.ApkPath, row.Decision))).ToList();
        foreach (var row in notEligible)
        {
            var verdict = row.Decision!.WithApkNotAnalyzed(
                "APK yolu veya paket adı doğrulanamadığı için içeriği taranmadı.", risky: true).ToVerdict();
            // Unchecked together with the new verdict, so an analysis gap is never left selected
            // for removal.
            OnUi(() => { row.Apply(verdict); row.Selected = false; });
        }
        foreach (var skip in plan.Skipped)
        {
            if (!byPackage.TryGetValue(skip.Candidate.PackageName, out var skippedRow)) continue;
            // Planner skips keep the planner's own reason and risk flag.
            var verdict = skip.Candidate.Decision.WithApkNotAnalyzed(skip.Detail, risky: skip.Risky).ToVerdict();
            OnUi(() => { skippedRow.Apply(verdict); skippedRow.Selected = false; });
        }
        foreach (var candidate in plan.NotNeededList)
        {
            if (!byPackage.TryGetValue(candidate.PackageName, out var quickRow)) continue;
            // Rows that needed no deep look only get a layer label; their verdict stays as it is.
            OnUi(() => quickRow.Layers = "Katalog · Hızlı kontrol (APK içeriği taranmadı)");
        }
        Write("Analiz",
            $"Hızlı tarama: {plan.NotNeededList.Count} uygulamada APK içi analiz gerekmedi (risk kanıtı yok/güvenilir kimlik); {plan.Selected.Count} uygulama derin analize alındı.");
        _fastScanText = $"{plan.NotNeededList.Count} uygulama yalnızca hızlı kontrol · {plan.Selected.Count} uygulama derin analiz";
        // Skipped and ineligible rows are reported together as analysis gaps.
        if (plan.Skipped.Count > 0 || notEligible.Count > 0)
        {
            Write("Analiz",
                $"{plan.Skipped.Count + notEligible.Count} uygulamanın içi taranamadı (kota/yol); analiz boşluğu olarak işaretlendi.",
                "warn");
        }
        // Nothing is downloaded and no timing is reported when no row was picked.
        if (picked.Count == 0) return;
        ProgressText = "APK içi tarama";
        Write("Analiz", $"Uygulama güvenlik analizi başlatıldı ({picked.Count} uygulama).");
        var folder = Path.Combine(Path.GetTempPath(), "BrivoVia", "apk");
        Directory.CreateDirectory(folder);
        using var gates = new DeepScan.Gates();
        // The cache is used only when the preference is on, in an "apk-analysis" folder beside the
        // icon directory, or under the temp path when that has no parent.
        var cache = Prefs.Get().UseAnalysisCache
            ? new ApkAnalysisCache(Path.Combine(Path.GetDirectoryName(_iconDir) ?? Path.GetTempPath(), "apk-analysis"))
            : null;
        // _scanAbort lets other code stop the analysis; the linked source also cancels itself
        // after the total time budget.
        _scanAbort = new CancellationTokenSource();
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(_scanAbort.Token);
        budget.CancelAfter(DeepScan.TotalBudget);
        var done = 0;
        var timings = new System.Collections.Concurrent.ConcurrentBag<PelbeRix.Core.Diagnostics.ApkTiming>();
        var wall = System.Diagnostics.Stopwatch.StartNew();
        var originals = new System.Collections.Concurrent.ConcurrentDictionary<AppRow, PelbeRix.Core.Security.SecurityVerdict>();
        var failedPulls = new System.Collections.Concurrent.ConcurrentBag<AppRow>();
        _deepTotal = picked.Count; _deepDone = 0;
        // All picked rows start at once; DeepScan.Gates is shared by every pull and by the retries
        // below.
        await Task.WhenAll(picked.Select(async row =>
        {
            if (epoch != _epoch || budget.IsCancellationRequested) return;
            try { await PullAndJudgeAsync(serial, row, folder, gates, (run, total) => Status = $"{run} APK çekiliyor ve inceleniyor — {added()}/{total} tamam", budget.Token, cache, timings); }
            catch (OperationCanceledException)
            {
                var timedOut = epoch == _epoch || budget.IsCancellationRequested;
                var verdict = BlockVerdict.NotAnalyzed(timedOut ? "APK analiz süresi doldu." : "Analiz durduruldu.").ToVerdict();
                // originals remembers the failure verdict; the finally block uses it to tell a
                // failed app from an analysed one.
                originals.TryAdd(row, verdict);
                failedPulls.Add(row);
                if (epoch == _epoch) OnUi(() => { row.Apply(verdict); row.Selected = false; });
            }
            catch (Exception ex)
            {
                // The device serial is replaced in the error text so it does not appear in the
                // log.
                var detail = $"Uygulama içi analiz yapılamadı: {ex.Message}".Replace(serial, "[cihaz]");
                var verdict = BlockVerdict.NotAnalyzed(detail).ToVerdict();
                originals.TryAdd(row, verdict);
                failedPulls.Add(row);
                if (epoch == _epoch) OnUi(() => { row.Apply(verdict); row.Selected = false; });
            }
            finally
            {
                // A per-app "analysed" line is only written while the scan is current and within
                // budget, so progress is not counted after an abort, and not for an app that failed.
                if (epoch == _epoch && !budget.IsCancellationRequested && !originals.ContainsKey(row))
                    Write("Analiz", $"{row.PackageName} analiz edildi.", monitor: false, countProgress: true);
            }
            // Each call bumps the shared counter atomically, since status callbacks arrive from
            // parallel pulls.
            int added() => Interlocked.Increment(ref done);
        }));
        // Retries run only while the scan is current and the budget is not spent.
        if (failedPulls.Count > 0 && epoch == _epoch && !budget.IsCancellationRequested)
        {
            Write("Analiz", $"{failedPulls.Count} APK ilk denemede alınamadı; bir kez yeniden deneniyor.");
            // Aynı DeepScan.Gates kapılarından geçerek, sıralı ve yalnızca o satıra özel BİR kez.
            foreach (var row in failedPulls.Distinct())
            {
                if (epoch != _epoch || budget.IsCancellationRequested) break;
                await TryRetryPullAsync(serial, row, folder, gates, originals, budget.Token, cache, timings);
            }
        }
        // Timing summary over all pulls, against the wall-clock time of the whole phase.
        _deepTimingText = PelbeRix.Core.Diagnostics.ApkTimingSummary.Format(timings.ToList(), wall.Elapsed, 3);
        Write("Analiz", _deepTimingText, "muted");
        if (_adbOnlyMode)
        {
            var coverage = timings.ToList();
            // Completed counts pulls, cache hits and catalog hits; the part from earlier analysis
            // counts only cache or catalog hits. For example, 10 picked, 6 completed of which 2
            // from earlier, and 1 skipped reads as 4 pulled, 2 earlier, 1 skipped, 3 not analysed.
            var presumedCleanCoverage = coverage.Count(item => item.Pulled || item.FromCache || item.CatalogHit);
            var actualCoverage = coverage.Count(item => item.FromCache || item.CatalogHit);
            Write("Analiz", $"Yalnızca ADB kapsamı: {picked.Count} uygulama seçildi · {presumedCleanCoverage} APK analizi tamamlandı ({presumedCleanCoverage - actualCoverage} bu taramada APK çekilerek, {actualCoverage} aynı APK özetiyle önceki analizden) · {coverage.Count(item => item.Skipped)} atlandı · {picked.Count - presumedCleanCoverage - coverage.Count(item => item.Skipped)} analiz edilemedi (bunlar temiz sayılmaz).", "muted");
        }
    }

    /// <summary>
    /// Blocks notification channels of every active spam site after one confirmation, then reloads
    /// the device audit.
    /// </summary>
    [RelayCommand]
    private async Task BlockSitesAsync()
    {
        var serial = _adbSerial;
        var spam = _device.ActiveSpam;
        // RowsFromOtherDevice stops the action when the shown results were scanned on a different
        // phone.
        if (DeviceGone(serial) || spam.Count == 0 || IsBusy || RowsFromOtherDevice(serial)) return;
        // The prompt names at most four hosts; with six sites it shows four and then " …".
        var hosts = string.Join(", ", spam.Select(site => DeviceAudit.Host(site.Origin)).Take(4))
                    + (spam.Count > 4 ? " …" : "");
        if (!await AskAsync("Reklam sitelerini engelle", $"{hosts} bildirim gönderemeyecek.")) return;
        IsBusy = true;
        try
        {
            // Sites are blocked one after another; each result is logged by BlockOneSiteAsync.
            foreach (var site in spam) await BlockOneSiteAsync(serial, site);
            await RefreshDeviceAsync(serial, false);
            Recount();
        }
        catch (Exception ex) { Write("Usb", ex.Message, "bad", monitor: false); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Single-site version of BlockSitesAsync; sites that cannot be blocked are ignored up front.
    /// </summary>
    [RelayCommand]
    private async Task BlockSiteAsync(PushSite site)
    {
        var serial = _adbSerial;
        if (DeviceGone(serial) || site == null || !site.CanBlock
            || IsBusy || RowsFromOtherDevice(serial)) return;
        var host = DeviceAudit.Host(site.Origin);
        if (!await AskAsync("Bu siteyi engelle", $"{host} bildirim gönderemeyecek.")) return;
        IsBusy = true;
        try
        {
            await BlockOneSiteAsync(serial, site);
            await RefreshDeviceAsync(serial, false);
            Recount();
        }
        catch (Exception ex) { Write("Usb", ex.Message, "bad", monitor: false); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Accordion behaviour: opening a check closes all others, and clicking the open one closes it.
    /// </summary>
    [RelayCommand]
    private void ToggleCheck(CheckRow? row)
    {
        if (row == null) return;
        var wasOpen = row.Open;
        foreach (var open in DeviceChecks) open.Open = false;
        row.Open = !wasOpen;
    }

    /// <summary>
    /// Applies a device check's fix actions after confirmation; the argument may be the check
    /// itself or its row wrapper.
    /// </summary>
    [RelayCommand]
    private async Task FixCheckAsync(object? item)
    {
        var check = (item as DeviceCheck) ?? (item as CheckRow)?.Check;
        var serial = _adbSerial;
        if (DeviceGone(serial) || check == null || !check.CanFix
            || IsBusy || RowsFromOtherDevice(serial) || !FixLicensed()) return;
        if (!await AskAsync(check.Title + " düzeltilecek", check.Advice)) return;
        IsBusy = true;
        try
        {
            // Any failed action marks the whole check as not fixed, though the remaining actions
            // still run.
            var failed = 0;
            foreach (var action in check.Fix)
            {
                if (!await _adb.RunAllowedFixAsync(serial!, action, CancellationToken.None)) failed++;
            }
            Write("Sonuç", check.Title + (failed == 0 ? " düzeltildi." : " düzeltilemedi."),
                failed == 0 ? "ok" : "bad", monitor: false);
            await RefreshDeviceAsync(serial, false);
            Recount();
        }
        catch (Exception ex) { Write("Usb", ex.Message, "bad", monitor: false); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Blocks one site's notification channel; returns without logging anything when fixing is not
    /// licensed.
    /// </summary>
    private async Task BlockOneSiteAsync(string serial, PushSite site)
    {
        if (!FixLicensed()) return;
        var host = DeviceAudit.Host(site.Origin);
        // Sites that cannot be blocked are reported as failures without calling ADB.
        var ok = site.CanBlock && await _adb.BlockNotificationChannelAsync(serial, site.Browser, site.ChannelId, CancellationToken.None);
        Write("Sonuç", ok ? host + " engellendi." : host + " engellenemedi.", ok ? "ok" : "bad", monitor: false);
    }

    /// <summary>
    /// Deletes the installer files found on the phone after confirmation and logs each file's
    /// result.
    /// </summary>
    [RelayCommand]
    private async Task DeleteApksAsync()
    {
        var serial = _adbSerial;
        var files = _device.ApkFiles;
        // "Uygulama kaldırmayı açar": kaldırma kapalıyken APK silinmez.
        if (DeviceGone(serial) || files.Count == 0 || IsBusy || RowsFromOtherDevice(serial)
            || !RemoveLicensed()) return;
        if (!await AskAsync("APK dosyalarını sil", $"{files.Count} kurulum dosyası silinecek.")) return;
        IsBusy = true;
        try
        {
            // The returned list names the files actually deleted; each requested path is matched
            // against it by exact text.
            var deleted = await _adb.DeleteApkFilesAsync(serial, files, CancellationToken.None);
            foreach (var file in files)
            {
                var ok = deleted.Contains(file, StringComparer.Ordinal);
                Write("Sonuç", ok ? Path.GetFileName(file) + " silindi." : Path.GetFileName(file) + " silinemedi.",
                    ok ? "ok" : "bad", monitor: false);
            }
            await RefreshDeviceAsync(serial, false);
            Recount();
        }
        catch (Exception ex) { Write("Usb", ex.Message, "bad", monitor: false); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Reloads security state and notification channels, rebuilds the device report and refreshes
    /// the check and site lists shown.
    /// </summary>
    private async Task RefreshDeviceAsync(string serial, bool log)
    {
        try
        {
            var security = await _adb.ReadSecurityStateAsync(serial, CancellationToken.None);
            var notificationChannels = await _adb.ReadDumpAsync(serial, "notification", CancellationToken.None);
            // Today's date is passed in so the audit judges dates against the current day.
            _device = DeviceAudit.Parse(security, notificationChannels, Trusted, DateTime.Today);
        }
        catch (Exception ex) { _device = DeviceReport.Empty; Write("Usb", ex.Message, "bad", monitor: false); }
        OnUi(() =>
        {
            DeviceChecks.Clear();
            // Temiz olan sessiz tutulur; en önemli bulgular üstte (stabil: sıra aynı öncelikteyse
            // denetim sırası korunur).
            foreach (var check in _device.Checks
                .Where(check => check.State != CheckState.Clean)
                .OrderBy(check => check.State == CheckState.Blocked ? 0 : 1))
                DeviceChecks.Add(new CheckRow(check));
            Sites.Clear();
            // Engellenen tarayıcılardaki siteler etkin gösterilmez.
            foreach (var site in _device.Sites.Where(site => site.Spam || site.Active))
                Sites.Add(site with { Active = site.Active && !_device.BlockedBrowsers.Contains(site.Browser) });
        });
        // These computed properties read _device, which was replaced above, so their bindings are
        // told to refresh.
        OnPropertyChanged(nameof(ShowSiteAction));
        OnPropertyChanged(nameof(ShowApkAction));
        OnPropertyChanged(nameof(HasSites));
        NotifyDevice();
    }

    /// <summary>
    /// Maps known browser package names to display names; any other package is shown as its package
    /// name.
    /// </summary>
    internal static string BrowserName(string package) => package switch
    {
        "com.android.chrome" or "com.chrome.beta" => "Chrome",
        "com.sec.android.app.sbrowser" => "Samsung Internet",
        "com.microsoft.emmx" => "Edge",
        "com.opera.browser" or "com.opera.mini.native" => "Opera",
        "com.brave.browser" => "Brave",
        "com.yandex.browser" => "Yandex",
        _ => package
    };

    /// <summary>
    /// Stops the overlay when the cable is disconnected: a pending prompt resolves to "no", the
    /// heartbeat stops, and a short "connection lost" screen is shown, then closed.
    /// </summary>
    public void StopPhoneOverlay()
    {
        _ask?.TrySetResult(false);   // kablo kopunca bekleyen soru olduğu gibi kalmasın
        _overlayBeat.Stop();
        var serial = _overlaySerial ?? _adbSerial;
        _overlaySerial = null;
        if (serial == null) return;
        // Copied to a local so the thread keeps using this client even if the field changes later.
        var adb = _adb;
        // Bağlantı kesildi mesajını kısa süre görünür tut, sonra kapat.
        new Thread(() =>
        {
            try
            {
                adb.ShowPhoneStatusAsync(serial, "lost", "Bilgisayar bağlantısı kesildi", 3, 3, CancellationToken.None).Wait(2000);
                // The lost message stays up about three seconds before the close is sent; each ADB
                // call waits at most two seconds.
                Thread.Sleep(3200);
                adb.ShowPhoneStatusAsync(serial, "close", "", -1, -1, CancellationToken.None).Wait(2000);
            }
            catch (Exception) { /* acil çıkış önceliği */ }
        }) { IsBackground = false, Name = "PhoneOverlayClose" }.Start();
    }

    /// <summary>
    /// Heartbeat tick: pings the overlay so it stays open, or stops the timer when no phone is
    /// known.
    /// </summary>
    private void PulseOverlay()
    {
        var serial = _overlaySerial ?? _adbSerial;
        if (serial == null) { _overlayBeat.Stop(); return; }
        _ = PhoneStatusAsync(serial, "pulse", "", -1, -1);
    }

    /// <summary>
    /// Closes the helper overlay after HelperCloseDelay unless the scan is stale, work or a prompt
    /// is running, or the overlay now belongs to another phone.
    /// </summary>
    private async Task CloseHelperLaterAsync(string serial, int epoch)
    {
        try { await Task.Delay(HelperCloseDelay); } catch (TaskCanceledException) { return; }
        if (epoch != _epoch || IsBusy || HasPrompt || _overlaySerial != serial) return;
        await PhoneStatusAsync(serial, "close", "", -1, -1);
    }

    /// <summary>
    /// Polls once a second until the phone is listed in the device state or the wait runs out; the
    /// first check happens even with a zero wait.
    /// </summary>
    private async Task<bool> WaitForPhoneAsync(string serial, TimeSpan wait)
    {
        var until = DateTime.UtcNow + wait;
        while (true)
        {
            if (await IsPhonePresentAsync(serial)) return true;
            if (DateTime.UtcNow >= until) return false;
            await Task.Delay(1000);
        }
    }

    private async Task<bool> IsPhonePresentAsync(string serial)
    {
        try
        {
            // A device still waiting for authorization or offline does not count; any ADB failure
            // reads as absent.
            return (await _adb.ListDevicesAsync(CancellationToken.None))
                .Any(device => string.Equals(device.Serial, serial, StringComparison.Ordinal)
                               && device.State == AdbState.Device);
        }
        catch (Exception) { return false; }
    }

    // En çok 1,5 sn'de bir ve aynı anda tek istek.
    private void PhoneProgress(string serial, string detail, int current, int total)
    {
        var now = Environment.TickCount64;
        if (now - Interlocked.Read(ref _phoneProgressAt) < 1500) return;
        // The busy flag makes only one status request run at a time; it is cleared in finally even
        // when the request fails.
        if (Interlocked.CompareExchange(ref _phoneProgressBusy, 1, 0) != 0) return;
        Interlocked.Exchange(ref _phoneProgressAt, now);
        _ = Task.Run(async () =>
        {
            try { await PhoneStatusAsync(serial, "scan", $"{detail} · {current}/{total}", current, total); }
            catch (Exception) { /* arayüz göstergesi kabul vermezse tarama sürer */ }
            finally { Interlocked.Exchange(ref _phoneProgressBusy, 0); }
        });
    }

    /// <summary>
    /// Sends a status screen to the phone and keeps overlay bookkeeping: "close" and "lost" stop
    /// the heartbeat, while any mode other than "pulse" marks this phone as the overlay owner.
    /// </summary>
    private async Task PhoneStatusAsync(string serial, string mode, string detail = "", int current = -1, int total = -1)
    {
        try
        {
            // "pulse" leaves _helperMayBeOpen unchanged; "lost" marks the helper as possibly open,
            // since the phone was never told to close.
            if (mode == "close") _helperMayBeOpen = false;
            else if (mode != "pulse") _helperMayBeOpen = true;
            if (mode is "close" or "lost")
            {
                _overlayBeat.Stop();
                _overlaySerial = null;
            }
            else if (mode != "pulse")
            {
                _overlaySerial = serial;
                if (!_overlayBeat.IsEnabled) _overlayBeat.Start();
            }
            await _adb.ShowPhoneStatusAsync(serial, mode, detail, current, total, CancellationToken.None);
        }
        catch (Exception) { /* bilgi overlay'i kabul vermezse kullanıcı onayı beklenmez */ }
    }

    /// <summary>
    /// Runs removal through RemovalPolicy, which sorts rows into allowed and denied, asks for
    /// confirmation and deletes only the allowed ones.
    /// </summary>
    private async Task RemoveGatedAsync(IReadOnlyList<AppRow> picked, bool manual = false)
    {
        if (HasPrompt || IsBusy) return;
        var outcome = await RemovalPolicy.RunAsync(
            picked,
            row => row.Decision,
            row => row.PackageName,
            row => row.ApkPath,
            allowed => AskAsync("Uygulama kaldırılsın mı?", CompactRemovalBody(allowed)),
            allowed => DeleteAsync(allowed, manual),
            manual);
        // Nothing allowed means nothing was removed, so the status says so; a partial denial is
        // only logged.
        if (outcome.Allowed.Count == 0)
        {
            Status = "Bu sonuç sınıfı için kaldırma önerilmiyor; uygulama silinmedi.";
            Write("Sonuç", Status, "warn", monitor: false);
        }
        else if (outcome.Denied.Count > 0)
            Write("Sonuç", $"{outcome.Denied.Count} uygulama sınıfı gereği kaldırılmadı.", "warn", monitor: false);
    }

    // ===== Conocimiento del dispositivo =====

    [ObservableProperty]
    public partial string DeviceModelCode { get; set; }

    [ObservableProperty]
    public partial int DeviceSdk { get; set; }

    [ObservableProperty]
    public partial string DeviceFactsText { get; set; }

    [ObservableProperty]
    public partial string AdbText { get; set; }

    [ObservableProperty]
    public partial bool NeedsAuth { get; set; }

    /// <summary>
    /// Toggle "Mostrar detalles técnicos".
    /// </summary>
    [ObservableProperty]
    private bool showTechnical;

    /// <summary>
    /// The visible log and the toggle caption both depend on this flag.
    /// </summary>
    partial void OnShowTechnicalChanged(bool value)
    {
        OnPropertyChanged(nameof(VisibleLog));
        OnPropertyChanged(nameof(TechnicalToggleText));
    }

    [ObservableProperty]
    public partial bool HasScore { get; set; }

    /// <summary>
    /// Score-related screens switch between the idle view and results when a score exists.
    /// </summary>
    partial void OnHasScoreChanged(bool value)
    {
        OnPropertyChanged(nameof(ScoreLabel));
        OnPropertyChanged(nameof(ShowCenterStatus));
        OnPropertyChanged(nameof(ShowIdle));
        OnPropertyChanged(nameof(ShowDeviceCard));
        OnPropertyChanged(nameof(ShowScanHint));
    }

    [ObservableProperty]
    public partial int Score { get; set; }

    partial void OnScoreChanged(int value)
    {
        OnPropertyChanged(nameof(ScoreTone));
        OnPropertyChanged(nameof(ScoreLabel));
    }

    [ObservableProperty]
    public partial string MarketName { get; set; }

    partial void OnMarketNameChanged(string value)
    {
        OnPropertyChanged(nameof(HasMarketName));
    }

    // ===== Estado de la ventana =====

    [ObservableProperty]
    public partial string Status { get; set; }

    // Trabajo en curso.
    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    /// <summary>
    /// Device link texts and idle screens depend on the authorization state.
    /// </summary>
    partial void OnNeedsAuthChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowIdle));
        OnPropertyChanged(nameof(ShowDeviceCard));
        OnPropertyChanged(nameof(ShowScanHint));
        OnPropertyChanged(nameof(LinkCaption));
        OnPropertyChanged(nameof(LinkDetail));
        OnPropertyChanged(nameof(LinkTone));
    }

    /// <summary>
    /// Busy state changes which buttons can run and which panels are visible, so commands'
    /// can-execute state is refreshed too.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRun));
        OnPropertyChanged(nameof(ShowWork));
        OnPropertyChanged(nameof(ShowStages));
        OnPropertyChanged(nameof(ShowCenterStatus));
        OnPropertyChanged(nameof(ShowIdle));
        OnPropertyChanged(nameof(ShowDeviceCard));
        OnPropertyChanged(nameof(ShowScanHint));
        NotifyCommands();
    }

    [ObservableProperty]
    public partial int Progress { get; set; }

    [ObservableProperty]
    public partial string ProgressText { get; set; }

    // ===== Superficie "Aplicaciones instaladas" =====

    // Texto de búsqueda.
    [ObservableProperty]
    public partial string Query { get; set; }

    /// <summary>
    /// Typing in the search box refilters at once.
    /// </summary>
    partial void OnQueryChanged(string value)
    {
        ApplyFilter();
    }

    // Chip activo.
    [ObservableProperty]
    public partial string Filter { get; set; }

    partial void OnFilterChanged(string value)
    {
        ApplyFilter();
    }

    // ===== Recuentos por categoría =====

    [ObservableProperty]
    public partial int ThreatCount { get; set; }

    partial void OnThreatCountChanged(int value)
    {
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(ShowThreatActions));
    }

    [ObservableProperty]
    public partial int ReviewCount { get; set; }

    partial void OnReviewCountChanged(int value)
    {
        OnPropertyChanged(nameof(Summary));
    }

    [ObservableProperty]
    public partial int UncheckedCount { get; set; }

    partial void OnUncheckedCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasUnchecked));
        OnPropertyChanged(nameof(Summary));
    }

    [ObservableProperty]
    public partial int PolicyCount { get; set; }

    partial void OnPolicyCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasPolicy));
        OnPropertyChanged(nameof(Summary));
    }

    [ObservableProperty]
    public partial int CleanCount { get; set; }

    partial void OnCleanCountChanged(int value)
    {
        OnPropertyChanged(nameof(Summary));
    }

    [ObservableProperty]
    public partial int PuaCount { get; set; }

    partial void OnPuaCountChanged(int value)
    {
        OnPropertyChanged(nameof(Summary));
    }

    [ObservableProperty]
    public partial int AppCount { get; set; }

    partial void OnAppCountChanged(int value)
    {
        OnPropertyChanged(nameof(Summary));
    }

    [ObservableProperty]
    public partial AppRow? Selected { get; set; }

    /// <summary>
    /// Selection drives the selected-app actions and command availability.
    /// </summary>
    partial void OnSelectedChanged(AppRow? value)
    {
        OnPropertyChanged(nameof(ShowSelectedActions));
        OnPropertyChanged(nameof(ShowDeleteSelected));
        NotifyCommands();
    }

    // Hay que reiniciar.
    [ObservableProperty]
    public partial bool NeedsReboot { get; set; }

    [ObservableProperty]
    public partial bool HasPrompt { get; set; }

    /// <summary>
    /// Commands are disabled while a prompt is waiting for an answer.
    /// </summary>
    partial void OnHasPromptChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRun));
        NotifyCommands();
    }

    [ObservableProperty]
    public partial string PromptTitle { get; set; }

    [ObservableProperty]
    public partial string PromptBody { get; set; }

    // ===== Clicks del usuario =====

    [RelayCommand]
    private void ToggleTechnical() => ShowTechnical = !ShowTechnical;

    /// <summary>
    /// Switches screen and resets the filter; the full app list is shown only for the "lista" view.
    /// </summary>
    [RelayCommand]
    private void SetView(string v)
    {
        Filter = "all";
        View = v;
        ShowAllApps = v == "lista";
        Selected = null;
        ApplyFilter();
    }

    // Respuesta a lo que pide el diálogo.
    [RelayCommand]
    private void Answer(string answer)
    {
        // Ignored when no prompt is pending; HasPrompt is cleared before completing, so the dialog
        // hides before the waiting code continues.
        if (_prompt is not { } p) return;
        HasPrompt = false;
        p.Complete(answer);
    }

    /// <summary>
    /// Delay before CloseHelperLaterAsync closes the phone overlay after a scan.
    /// </summary>
    internal static readonly TimeSpan HelperCloseDelay = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Missing or non-integer properties read as 0.
    /// </summary>
    static long ReadInt64(string name, JsonElement root)
    {
        return root.TryGetProperty(name, out var value) && value.TryGetInt64(out var number) ? number : 0;
    }

    /// <summary>
    /// Replaces items in place so bindings to the same collection instance see the new contents.
    /// </summary>
    internal static void Fill(ObservableCollection<DeviceInfoItem> target, IReadOnlyList<DeviceInfoItem> items)
    {
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    /// <summary>
    /// Awaits live observation and merges its runtime signals into matching rows; static verdicts
    /// stay as they are when the observation times out or fails.
    /// </summary>
    private async Task RuntimeCoreAsync(Task<IReadOnlyList<CorrelationReport>>? task, int epoch)
    {
        if (task is null) return;

        ProgressText = "Canlı davranış izlemesi";
        try
        {
            IReadOnlyList<CorrelationReport> reports = await task;
            if (epoch != _epoch) return;
            int updated = 0;
            foreach (CorrelationReport report in reports)
            {
                // Only reports with at least one runtime-family signal change a row.
                if (report.Signals.Any(signal => signal.Family == "runtime"))
                {
                    AppRow? row = Rows.FirstOrDefault(item => item.PackageName == report.PackageName);
                    if (row is not null)
                    {
                        SecurityVerdict merged = DeepScan.MergeRuntime(row.ToVerdict(), report);
                        row.Apply(merged);
                        // "Runtime" is added to the layer label only once, even if a row is
                        // updated again.
                        row.Layers = row.Layers.Contains("Runtime", StringComparison.Ordinal) ? row.Layers : $"{row.Layers} · Runtime";
                        updated++;
                        // Detail is logged only for evidence of the correlated runtime adware
                        // rule.
                        Evidence? evidence = merged.Decision?.Evidence.FirstOrDefault(item => item.RuleId == "SV-RT-ADWARE-CORRELATED");
                        if (evidence is not null) Write("Runtime", $"{report.PackageName}: {evidence.Detail}", "warn", true, false);
                    }
                }
            }
            int runtimeSignals = reports.Sum(report => report.Signals.Count(signal => signal.Family == "runtime"));
            Write("Runtime", "Canlı davranış gözlemi tamamlandı.", "text", false, false);
            Write("Runtime", $"{reports.Count} uygulama için canlı gözlem tamamlandı; {runtimeSignals} runtime sinyali, {updated} uygulama sonucu güncellendi.", "text", true, false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from the five-minute limit set in StartRuntimeObservation or from
            // a newer scan cancelling it; only the current scan logs it.
            if (epoch == _epoch) Write("Runtime", "Canlı davranış izlemesi süre sınırında durdu; elde edilen statik kararlar korundu.", "warn", false, false);
        }
        catch (Exception ex)
        {
            if (epoch != _epoch) return;
            Write("Runtime", "Canlı davranış gözlemi tamamlanamadı; statik kararlar korundu.", "warn", false, false);
            Write("Runtime", $"Canlı gözlem hatası: {ex.Message}", "warn", true, false);
        }
    }
}
