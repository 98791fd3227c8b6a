using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeRix.Core.Detection;
using PelbeRix.Core.Diagnostics;
using PelbeRix.Core.Parsing;
using PelbeRix.Core.Security;

namespace BrivoVia;
public partial class VirusViewModel : ObservableObject
{
 private async Task LoadAsync()
 {
  var serial=_adbSerial;
  // Re-entry guard: a scan starts only with a device serial present, no scan already running and a
  // valid scan licence; otherwise the call returns with no state changed.
  if(DeviceGone(serial) || IsBusy || !ScanLicensed())return;
  // The epoch is captured before any await. Every later check compares it with _epoch so a scan
  // that was superseded stops writing rows, status or IsBusy.
  IsBusy=true;Progress=5;ProgressText="Tarama";var epoch=_epoch;_rowsSerial=serial!;Write("Tarama","Tarama başladı.","text",false,false);
  ResetStages();Stage(0,"run","okunuyor");
  var stages=new StageClock();
  AdbDiagnostics.Reset();
  _helperTimingText="";_adbDiagText="";
  _stageText="";_deepTimingText="";_fastScanText="";
  Write("Tarama","Kural kümesi 2026.10.r10.7.","text",true,false);
  try
  {
   ProgressText="Telefon okunuyor";
   _phoneReportMissing=false;
   _adbOnlyMode=false;
   await ReadSpecsAsync(serial!);WriteDeviceSummary(serial!);
   Progress=10;
   var lines=await _adb.ListThirdPartyPackagesAsync(serial!,CancellationToken.None);
   // The epoch is checked again after the first long ADB call, because the device or scan may have
   // changed while it ran.
   if(epoch!=_epoch)return;
   Progress=15;ProgressText="Paket listesi alındı";
   Write("Tarama","Kullanıcı uygulamaları listelendi.","text",true,false);
   // These four reads start together and are awaited one at a time below, so their ADB round trips
   // overlap. Each await has its own try block, so one failed read does not abort the others.
   var catalogTask=_adb.ReadPackageCatalogAsync(serial!,CancellationToken.None);
   var systemTask=_adb.ListSystemPackagesAsync(serial!,CancellationToken.None);
   var usageTask=_adb.ReadDumpAsync(serial!,"usagestats",CancellationToken.None);
   var overlayTask=_adb.ReadProbeAsync(serial!,"overlay",CancellationToken.None);
   Task? deviceTask=null;
   var runtimeTask=StartRuntimeObservation(serial!);
   var catalog=await catalogTask;
   var labels=PackageGuard.ReadLabels(catalog);
   var behaviors=PackageGuard.ReadBehaviors(catalog);
   var installed=SecurityEngine.ReadInstalled(catalog);
   // Only packages whose installer is exactly "com.android.vending" count as Play-installed. The
   // comparison is ordinal and case-sensitive.
   _playInstalled=installed.Where(pair=>pair.Value.Installer=="com.android.vending").Select(pair=>pair.Key).ToHashSet(StringComparer.Ordinal);
   try
   {
    var systemLines=await systemTask;
    _systemPackages=PackageGuard.ParsePackageNames(systemLines);
    // The device refresh starts only after the system list succeeds. If that read throws,
    // deviceTask stays null and the refresh is started later at the await below.
    deviceTask=RefreshDeviceAsync(serial!,true);
    _systemListGap=null;
    // An empty system list is treated like a failed read. A gap is recorded so results show that
    // system-app separation was limited rather than assumed complete.
    if(_systemPackages.Count==0)
    {
     _systemListGap=AnalysisGap.Note(AnalysisGapCode.SystemAppListUnavailable,"Sistem paket listesi boş geldi; sistem uygulaması ayrımı yapılamadı.");
     Write("Analiz","Sistem uygulaması listesi alınamadı; sistem uygulaması ayrımı sınırlı.","warn",true,false);
    }
   }catch(Exception ex)
   {
    // On failure the set is reset to empty, so the later system-package loop adds nothing instead
    // of reusing a previous scan's list.
    _systemPackages=new HashSet<string>(StringComparer.Ordinal);
    _systemListGap=AnalysisGap.Note(AnalysisGapCode.SystemAppListUnavailable,"Sistem paket listesi alınamadı: "+ex.Message);
    Write("Analiz","Sistem uygulaması listesi alınamadı; sistem uygulaması ayrımı sınırlı.","warn",true,false);
    Write("Analiz","Sistem paket listesi hatası: "+ex.Message,"warn",true,false);
   }
   _usageGap=null;_popupGap=null;
   // The default is empty so that rows still evaluate with no ad evidence when the usage read
   // throws.
   IReadOnlyDictionary<string,AdShow> ads=new Dictionary<string,AdShow>();
   try
   {
    var usage=await usageTask;
    ads=AdEvidence.Read(usage);_adsAtStart=ads;
    _usageCoverage=AdEvidence.Coverage(usage);
    // For example, if three apps have QualifiedEvents > 0 and others have only benign launcher or
    // lock-screen events, showed = 3, while the benign events are summed into suppressed.
    var showed=ads.Count(pair=>pair.Value.Summary?.QualifiedEvents>0);
    var suppressed=ads.Sum(pair=>pair.Value.Summary?.BenignEvents??0);
    Write("Analiz",_usageCoverage.HasEvents?UsageCoverageText(_usageCoverage):"Kullanım geçmişi boş; reklam davranışı ölçülemedi.",_usageCoverage.HasEvents?"text":"warn",true,false);
    if(!_usageCoverage.HasEvents)_usageGap=AnalysisGap.Note(AnalysisGapCode.UsageHistoryEmpty,"Kullanım geçmişinde hiç uygulama açılış olayı yok; uygulama dışı reklam davranışı ölçülemedi. \"Reklam gözlenmedi\" anlamına gelmez.");
    else Write("Analiz",showed==0?"Bu aralıkta normal uygulamadayken açılan reklam yok."+(suppressed>0?$" ({suppressed} olay başlatıcı/bildirim/kilit ekranı kaynaklı, sayılmadı.)":""):$"{showed} uygulama başka bir uygulamadayken reklam açmış (tekrar ve çeşitlilik ayrıca değerlendirilir).",showed==0?"text":"warn",true,false);
    var sdk=_props?.GetValueOrDefault("ro.build.version.sdk");
    var support=AndroidSupport.For(AndroidSupport.ParseSdk(sdk));
    // The popup gap depends on both usage coverage and whether this Android version exposes the
    // task root. An older SDK can leave a gap even when events exist.
    _popupGap=AdEvidence.PopupGapFor(_usageCoverage,support.HasTaskRoot);
    Write("Analiz",$"Android {support.Release} (API {support.Sdk}): davranış ölçümü {support.CapabilityLabel.ToLowerInvariant()}, {support.TestLabel.ToLowerInvariant()}. "+AndroidSupport.VendorNote(_props?.GetValueOrDefault("ro.product.manufacturer"),_props?.GetValueOrDefault("ro.product.brand")),support.Behavior==Capability.Supported?"text":"warn",support.Behavior==Capability.Supported,false);
   }catch(Exception ex)
   {
    _usageGap=AnalysisGap.Note(AnalysisGapCode.UsageHistoryEmpty,"Kullanım geçmişi okunamadı; uygulama dışı reklam kanıtı değerlendirilemedi: "+ex.Message);
    Write("Analiz","Kullanım geçmişi okunamadı; reklam davranışı ölçülemedi.","warn",false,false);
    Write("Analiz","Kullanım geçmişi hatası: "+ex.Message,"warn",true,false);
   }
   _overlayOps=new Dictionary<string,OverlayAttempt>();
   try
   {
    var ops=await overlayTask;
    _overlayOps=OverlayAttempts.Parse(ops);
    // The dump is treated as recognised only if it contains '@' and either SYSTEM_ALERT_WINDOW or
    // "No operations". Anything else is reported as unreadable, even if parsing produced entries.
    if(!ops.Contains('@')||(!ops.Contains("SYSTEM_ALERT_WINDOW",StringComparison.Ordinal)&&!ops.Contains("No operations",StringComparison.Ordinal)))Write("Analiz","Ekran üstü pencere durumu kontrol edilemedi (bu cihazın kaydı tanınmadı).","warn",false,false);
    var rejected=_overlayOps.Count(pair=>pair.Value.RecentlyRejected);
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
   // This falls back to starting the refresh here when it was not started in the system-list
   // block.
   await(deviceTask??RefreshDeviceAsync(serial!,true));
   stages.Mark("cihaz kontrolleri");
   Progress=30;
   var phone=await ReadPhoneAsync(serial!,epoch,lines.Count);
   stages.Mark("uygulama raporu");
   Stage(2,_phoneReportMissing?"warn":"done",_phoneReportMissing?"alınamadı (liste cihaz dökümünden)":phone!=null?phone.Count+" rapor":"0 rapor");
   Stage(3,"run","katalog ve güven kontrolü");
   if(epoch!=_epoch)return;
   // _phone is replaced only when a report arrived. A null report leaves entries from an earlier
   // scan in place.
   if(phone!=null){_phone.Clear();foreach(var item in phone)_phone[item.PackageName]=item;}
   var shellInfo=new Dictionary<string,ShellAppInfo>(StringComparer.Ordinal);
   if(phone==null&&_adbOnlyMode)
   {
    // Helper yoksa ad ve simge ADB ile okunur; APK indirilmez, kuruluma karışmaz.
    var wanted=lines.Select(item=>PackageGuard.TryParse(item,out var name,out _)?name:"").Where(item=>item.Length>0).ToList();
    foreach(var info in await _adb.ReadShellLabelsAsync(serial!,wanted,CancellationToken.None))shellInfo[info.Package]=info;
    Write("Tarama",$"Uygulama adları telefondan APK kurmadan okundu ({shellInfo.Count}/{wanted.Count}).","text",true,false);
   }
   Progress=56;
   OnUi(()=>Rows.Clear());
   int index=0;var listed=new HashSet<string>(StringComparer.Ordinal);
   foreach(var item in lines)
   {
    index++;
    // Unparseable lines and duplicate package names are skipped, so each package yields at most
    // one row.
    if(!PackageGuard.TryParse(item,out var name,out var path)||!listed.Add(name))continue;
    // The scanner's own helper package is hidden only when IsOwnScannerAsync confirms it, so a
    // different app using the same name is still listed.
    if(name=="com.pelberix.scan" && await IsOwnScannerAsync(serial!,path))continue;
    _phone.TryGetValue(name,out var phoneApp);
    labels.TryGetValue(name,out var fallback);
    behaviors.TryGetValue(name,out var behavior);
    installed.TryGetValue(name,out var signal);
    shellInfo.TryGetValue(name,out var shell);
    // Ad yedek sırası: telefon raporu > ADB ile okunan ad > katalog etiketi > paket adı.
    var label=First(phoneApp?.Label,shell?.Label,fallback,Pretty(name));
    // The installer from the phone report wins only when it is marked known. Otherwise the catalog
    // installer is used, or an empty string.
    var row=new AppRow(name,phoneApp?.ApkPath??path,label){Version=First(phoneApp?.Version,shell?.Version,signal?.Version),Installer=phoneApp?.InstallerKnown==true?phoneApp.Installer:signal?.Installer??"",Certificate=phoneApp?.Certificate??"",Sha256=ApkDigest.First(phoneApp?.Sha256)};
    var iconData=string.IsNullOrEmpty(phoneApp?.IconBase64)?shell?.IconBase64:phoneApp.IconBase64;
    var ico=Decode(iconData);
    if(ico!=null)SaveIcon(name,iconData); // Uygulamanın kendi simgesi bulunursa kaydedilir.
    else ico=LoadCachedIcon(name); // Bu kez bulunamazsa daha önceki bulunan simge kullanılır.
    if(ico!=null){row.Icon=ico;_icons[name]=ico;}
    ads.TryGetValue(name,out var ad);
    var facts=Facts(row,phoneApp,behavior,signal,ad);row.FromPlay=facts.FromPlayStore.GetValueOrDefault();
    var trust=TrustPolicy.Assess(facts,_trust,_safe.Contains(name));
    var verdict=SecurityEngine.Evaluate(facts,trust);
    row.Facts=facts;row.Trust=trust;row.Apply(verdict);
    // Derin tarama geçti mi işareti başlangıçta; dosya incelemesi sonunda ayarlanır.
    row.Layers=DeepScan.Layers(verdict,false);
    row.Selected=false;
    OnUi(()=>{if(row.Icon==null)row.Icon=FallbackIcon.Create(row.Name,row.PackageName);Rows.Add(row);});
    // Progress moves from 56 toward 68 and is updated every 25 packages. For example, index 50 of
    // 200 gives 56 + 12·50/200 = 59. Math.Max avoids division by zero on an empty list.
    if(index%25==0)Progress=56+(int)(12.0*index/Math.Max(1,lines.Count));
   }
   // Ön yüklü/sistem uygulamaları kullanıcı paket listesinde yoktur; katalogda
   // ürün politikası olarak ada göre eşleşirse listeye katılır.
   foreach(var systemName in _systemPackages.OrderBy(item=>item,StringComparer.Ordinal))
   {
    // Packages already added from the user list are not added twice.
    if(Rows.Any(item=>item.PackageName==systemName))continue;
    var catalogSystem=ThreatCatalog.Current.FindMatch(systemName,null,null,null);
    // Only name-based catalogue matches of type POLICY are added. Signature or hash matches cannot
    // reach system rows because no path or certificate is passed.
    if(catalogSystem==null||catalogSystem.Basis!=ThreatMatchBasis.Name||catalogSystem.Entry?.Type!="POLICY")continue;
    labels.TryGetValue(systemName,out var systemLabel);
    installed.TryGetValue(systemName,out var systemSignal);
    var systemRow=new AppRow(systemName,"",First(systemLabel,Pretty(systemName))){Version=First(systemSignal?.Version),Installer=systemSignal?.Installer??""};
    // The row has no phone report, behaviour or ad evidence, and is forced to IsSystemApp=true
    // before trust and verdict are computed.
    var systemFacts=Facts(systemRow,null,null,systemSignal,null) with {IsSystemApp=true};
    var systemTrust=TrustPolicy.Assess(systemFacts,_trust,false);
    systemRow.Facts=systemFacts;systemRow.Trust=systemTrust;
    systemRow.Apply(SecurityEngine.Evaluate(systemFacts,systemTrust));
    systemRow.Layers="Katalog";systemRow.Selected=false;
    systemRow.Icon=FallbackIcon.Create(systemRow.Name,systemName);
    OnUi(()=>Rows.Add(systemRow));
    Write("Karar",systemName+": ön yüklü paket, katalogda ürün politikası olarak listeli (sistem uygulaması; kaldırma önerilmez).","muted",true,false);
   }
   if(epoch!=_epoch)return;
   stages.Mark("ön karar");
   Stage(3,"done",$"{Rows.Count} satır · {Rows.Count(row=>row.Level==ScanLevel.Bad)} tehdit · {Rows.Count(row=>row.Level==ScanLevel.Warn)} incele");
   Stage(4,"run","canlı gözlem sonucu bekleniyor");
   await RuntimeCoreAsync(runtimeTask,epoch);
   stages.Mark("canlı gözlem");
   Stage(4,"done","tamamlandı");
   if(epoch!=_epoch)return;
   await PhoneStatusAsync(serial,"scan","APK içi analiz",-1,-1);
   Stage(5,"run","başlıyor");
   await InspectDeepAsync(serial!,epoch);
   stages.Mark("APK içi analiz");
   await MergeLateUsageAsync(serial,epoch);
   stages.Mark("geç olay okuması");
   // Both branches produce the same text.
   Stage(5,"done",string.IsNullOrWhiteSpace(_deepTimingText)?"tamamlandı":"tamamlandı");
    Write("Analiz","Güvenlik analizi tamamlandı.","text",false,false);
    _stageText=stages.Format();
    Write("Tarama","Aşama süreleri (ölçülen): "+_stageText,"muted",true,false);
    _adbDiagText=AdbDiagnostics.Format(8);
    Write("Tarama",_adbDiagText,"muted",true,false);
    if(_helperTimingText.Length>0)Write("Tarama",_helperTimingText,"muted",true,false);
    if(epoch!=_epoch)return;
    // Dropper marking runs after deep inspection and late usage merging, so it sees final row
    // states.
    OnUi(()=>MarkDroppers(labels));
   HasScore=true;Recount();
   // The log is ordered by severity first and then by package name, so decision output is stable
   // between runs.
   foreach(var row in Rows.OrderByDescending(item=>item.Level).ThenBy(item=>item.PackageName,StringComparer.Ordinal))
   {
    var decision=row.Decision;
    if(decision==null)continue;
    // Gaps are joined with '/', and a trailing '!' marks a blocking gap.
    var gaps=decision.Gaps.Count==0?"analiz tam":"boşluk: "+string.Join("/",decision.Gaps.Select(gap=>gap.Code.ToString()+(gap.Blocking?"!":"")));
    Write("Karar",$"{row.PackageName} → {decision.Class} · dayanak {decision.Basis} · güven {decision.Confidence} · eylem {decision.Action} · {gaps}",row.Level==ScanLevel.Bad?"bad":row.Level==ScanLevel.Warn?"warn":"muted",true,false);
   }
   var autoSelect=Prefs.Get().AutoSelectThreats;
   // Rows are auto-selected only when the preference is on, the row is a threat, and the removal
   // policy allows it.
   OnUi(()=>{foreach(var row in Rows.Where(row=>autoSelect && row.Level==ScanLevel.Bad && RemovalPolicy.IsAutoSelectable(row.Decision)))row.Selected=true;});
   WriteDebugReport();
   OnUi(ApplyFilter);
   Progress=100;ProgressText=_phoneReportMissing?"Tarama eksik tamamlandı":"Tarama bitti";
   var reported=_device.ActiveSpam.Count;
    // A missing phone report overrides every other status text, even when counts are zero.
    Status=_phoneReportMissing?$"Telefon raporu alınamadı; sonuçlar eksik ({ThreatCount} tehdit, {ReviewCount} inceleme). Telefon ekranı açıkken ‘Tara’ ile yeniden deneyin.":(ThreatCount==0 && ReviewCount==0 && reported==0?"Güvenlik sorunu tespit edilmedi.":$"{ThreatCount} tehdit, {ReviewCount} inceleme"+(PuaCount>0?$" ({PuaCount} Adware/PUA)":"")+(reported>0?$", {reported} reklam sitesi.":"."));
    if(UncheckedCount>0)Status+=$" {UncheckedCount} uygulama kontrol edilemedi.";
   if(_adbOnlyMode)Status+=" Yalnızca ADB ile tarandı (telefon yardımcısı kurulamadı): APK'lar bilgisayarda analiz edildi; adlar ve PNG simgeler APK kurmadan okundu, bazı simgeler harf olarak gösterilebilir.";
   if(ThreatCount>0)Status+=" Dayanak: "+ThreatBasisText(Rows.Where(row=>row.Level==ScanLevel.Bad).Select(row=>row.Decision?.Basis??DetectionBasis.None))+".";
   // These rows remain shown as clean with limited analysis, and the warning lists at most six
   // names.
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
   RememberScan(serial!,reported);
   Stage(6,"done",$"{ThreatCount} tehdit · {ReviewCount} incele · {CleanCount} temiz"+(UncheckedCount>0?$" · {UncheckedCount} kontrol edilemedi":""));
   await PhoneStatusAsync(serial,"scan-done",ThreatCount+reported==0?"Tarama bitti":$"{ThreatCount} tehdit"+(reported>0?$", {reported} reklam sitesi":""),ThreatCount,-1);
   // The helper is closed in the background without being awaited, and is tied to the current
   // epoch.
   _=CloseHelperLaterAsync(serial,_epoch);
  }
  catch(Exception ex){if(epoch==_epoch){Status="Bağlantı koptu";Write("Usb",ex.Message,"bad",false,false);await PhoneStatusAsync(serial,"close","",-1,-1);}}
  finally{if(epoch==_epoch)IsBusy=false;}
 }
}
