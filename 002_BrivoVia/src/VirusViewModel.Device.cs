/*
 * Tracks which adb-listed phone the view model works with and fills its device card.
 * WatchDeviceAsync calls ProbeDeviceAsync, which picks the phone, raises or clears NeedsAuth and,
 * on a change of phone, runs DeviceLost, moves _epoch on and loads the new phone's history. When a
 * new phone appears and no scan runs, RefreshDeviceInfoAsync reads getprop through ReadSpecsAsync
 * and then logs a summary from the stored _props. The state shared across these steps is
 * _adbSerial, _epoch, _props and NeedsAuth. Because the Link* and Show* properties are computed,
 * NotifyDevice has to run after each change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeRix.Core.Detection;
using PelbeRix.Core.Models;
using PelbeRix.Core.Security;

namespace BrivoVia;

public partial class VirusViewModel : ObservableObject
{
    /// <summary>
    /// ProbeDeviceAsync awaits the adb listing, so a second call that arrives during that await
    /// returns at once instead of running a parallel probe against a half-updated _adbSerial.
    /// </summary>
    private bool _probing;
    /// <summary>
    /// Set after a failed listing and cleared by the next successful one; its only use is to write
    /// the failure to the user log once.
    /// </summary>
    private bool _adbFailed;

    public bool HasMarketName => !string.IsNullOrWhiteSpace(MarketName);

    /// <summary>
    /// ReadSpecsAsync fills these three groups and DeviceLost empties them, so this is true only
    /// while a phone's card has been read.
    /// </summary>
    public bool HasDeviceInfo => LinkInfo.Count + IdentityInfo.Count + SystemInfo.Count > 0;

    /// <summary>
    /// NeedsAuth is tested first; after a probe it is only true while _adbSerial is null, so the
    /// three cases do not overlap.
    /// </summary>
    public string LinkTone => NeedsAuth ? "warn" : _adbSerial is not null ? "ok" : "muted";

    public string LinkCaption => NeedsAuth ? "İzin bekleniyor" : _adbSerial is not null ? "Telefon bağlı" : "Telefon bekleniyor";

    public string LinkDetail => NeedsAuth
        ? "Telefonda USB hata ayıklama iznini onaylayın."
        : _adbSerial is not null
            ? "USB hata ayıklama ile bağlı; taramaya hazır."
            : "Telefonu USB kablosuyla bağlayın ve USB hata ayıklamayı açın.";

    /// <summary>
    /// A captured serial counts only while it is still the connected phone.
    /// </summary>
    private bool DeviceGone([System.Diagnostics.CodeAnalysis.NotNullWhen(false)] string? serial) => serial is null || !string.Equals(serial, _adbSerial, StringComparison.Ordinal);

    /// <summary>
    /// Actions on the scan results apply only to the phone that was scanned.
    /// </summary>
    private bool RowsFromOtherDevice(string? serial)
    {
        // On a mismatch this also writes the reason to Status, so callers can simply return.
        if (string.Equals(serial, _rowsSerial, StringComparison.Ordinal)) return false;
        Status = "Sonuçlar başka bir telefona ait; önce bu telefonu tarayın.";
        return true;
    }

    /// <summary>
    /// Device watch: idle probes only, because a running scan rides out short link drops itself.
    /// </summary>
    private async Task WatchDeviceAsync()
    {
        // before is captured so that only a change of phone triggers a card refresh; the same
        // phone listed again is not reread.
        if (IsBusy) return;
        var before = _adbSerial;
        await ProbeDeviceAsync();
        var serial = _adbSerial;
        // IsBusy is tested again because a scan may have started during the probe's await.
        if (serial is not null && serial != before && !IsBusy) await RefreshDeviceInfoAsync(serial);
    }

    /// <summary>
    /// Lists the adb devices: the connected phone keeps its place while it stays listed, an
    /// unauthorized one sets NeedsAuth, and every change of phone moves the epoch on.
    /// </summary>
    private async Task ProbeDeviceAsync()
    {
        if (_probing) return;
        _probing = true;
        try
        {
            IReadOnlyList<AdbListedDevice> devices;
            try
            {
                devices = await _adb.ListDevicesAsync(CancellationToken.None);
                _adbFailed = false;
            }
            catch (Exception ex)
            {
                // A failed listing counts as no phones, so a connected phone is treated as lost
                // and DeviceLost runs.
                devices = [];
                // The watch repeats every few seconds; the failure is written once until adb works again.
                if (!_adbFailed) Write("Usb", "ADB çalıştırılamadı: " + ex.Message, "bad", monitor: false);
                _adbFailed = true;
            }
            // Only phones in the Device state are usable; unauthorized ones are left out.
            var ready = devices.Where(device => device.State == AdbState.Device).ToList();
            // The current phone is kept while it is ready, even when another ready phone is listed
            // first. With phone A connected and the list [B, A], A stays; otherwise the first
            // ready phone is taken.
            var serial = ready.Any(device => device.Serial == _adbSerial) ? _adbSerial : ready.FirstOrDefault()?.Serial;
            // An unauthorized phone raises NeedsAuth only when no authorized phone is usable.
            var needsAuth = serial is null && devices.Any(device => device.State == AdbState.Unauthorized);
            // Status is written only when the flag turns on, so repeated probes do not keep
            // overwriting later messages.
            if (needsAuth && !NeedsAuth) Status = "Telefonda USB hata ayıklama iznini onaylayın.";
            NeedsAuth = needsAuth;
            // This covers every change: none to a phone, a phone to none, and one phone to
            // another.
            if (serial != _adbSerial)
            {
                // DeviceLost runs while _adbSerial still names the old phone, so it cancels that
                // phone's work. It runs only when a phone was held.
                if (_adbSerial is not null) DeviceLost();
                // Work that captured the old epoch, such as DeleteAsync and ReadPhoneAsync, sees
                // the mismatch and stops; the epoch also moves on when the first phone appears.
                _epoch++;
                _adbSerial = serial;
                if (serial is not null)
                {
                    // DeviceLost has already cleared History, so only the new phone's history is
                    // shown.
                    LoadHistory(serial);
                    Status = "Telefon bağlandı. Taramak için ‘Tara’ya basın.";
                    Write("Usb", "Telefon bağlandı.", "ok", monitor: false);
                }
            }
            AdbText = serial is not null ? "ADB bağlı" : NeedsAuth ? "ADB izni bekleniyor" : "";
            // This runs on every probe, because NeedsAuth and AdbText can change while the serial
            // stays the same.
            NotifyDevice();
        }
        finally { _probing = false; }
    }

    /// <summary>
    /// The phone left: running work for it stops, a pending question is answered no, and the device
    /// card, score and device findings are emptied; the app rows stay, marked as that phone's by
    /// _rowsSerial.
    /// </summary>
    private void DeviceLost()
    {
        _scanAbort?.Cancel();
        _runtimeCts?.Cancel();
        StopPhoneOverlay();
        Progress = 0;
        ProgressText = "";
        // With _props null, WriteDeviceSummary writes nothing until ReadSpecsAsync stores a new
        // set.
        _props = null;
        DeviceTitle = null;
        MarketName = "";
        AndroidText = "";
        DeviceModelCode = "";
        DeviceFactsText = "";
        DeviceSdk = 0;
        Specs.Clear();
        LinkInfo.Clear();
        IdentityInfo.Clear();
        SystemInfo.Clear();
        History.Clear();
        HasScore = false;
        // ShowSiteAction and ShowApkAction read _device's lists, so an empty report replaces the
        // old one rather than leaving it in place.
        _device = DeviceReport.Empty;
        DeviceChecks.Clear();
        Sites.Clear();
        Status = "Telefon bağlantısı kesildi.";
        Write("Usb", Status, "warn", monitor: false);
    }

    /// <summary>
    /// The summary reads _props, DeviceTitle and AndroidText, which ReadSpecsAsync sets, so this
    /// order is required.
    /// </summary>
    private async Task RefreshDeviceInfoAsync(string serial)
    {
        await ReadSpecsAsync(serial);
        WriteDeviceSummary(serial);
    }

    /// <summary>
    /// Reads getprop (and the IMEIs) into the device card: title, market name, Android text, the
    /// spec lines and the three device-info groups.
    /// </summary>
    private async Task ReadSpecsAsync(string serial)
    {
        IReadOnlyDictionary<string, string> props;
        IReadOnlyList<string> imeis;
        try
        {
            // Both reads share one try, so either failure leaves the card untouched and only a
            // warning reaches the technical log.
            props = await _adb.GetPropertiesAsync(serial, CancellationToken.None);
            imeis = await _adb.ReadImeisAsync(serial, CancellationToken.None);
        }
        catch (Exception ex)
        {
            Write("Usb", "Cihaz bilgileri okunamadı: " + ex.Message, "warn");
            return;
        }
        // If the phone changed during the awaits, the results are dropped so the old phone's data
        // never lands on the new phone's card.
        if (DeviceGone(serial)) return;
        _props = props;
        // A missing key and a blank value both give "".
        string Prop(string key) => props.GetValueOrDefault(key)?.Trim() ?? "";
        var manufacturer = Prop("ro.product.manufacturer");
        var brand = First(Prop("ro.product.brand"), manufacturer);
        var model = Prop("ro.product.model");
        var release = Prop("ro.build.version.release");
        var sdk = AndroidSupport.ParseSdk(Prop("ro.build.version.sdk"));
        var patch = Prop("ro.build.version.security_patch");
        var platform = First(Prop("ro.soc.model"), Prop("ro.board.platform"), Prop("ro.hardware"));
        var abi = Prop("ro.product.cpu.abi");
        var boot = Prop("ro.boot.verifiedbootstate");
        var crypto = Prop("ro.crypto.state");
        // Only the first letter is raised, so "acme" becomes "Acme". An empty brand gives ""
        // instead of indexing into an empty string.
        var maker = brand.Length == 0 ? "" : char.ToUpperInvariant(brand[0]) + brand[1..];
        // The bound properties and collections are set on the UI thread.
        OnUi(() =>
        {
            DeviceModelCode = model;
            DeviceSdk = sdk;
            // "Samsung SM-A525F"; a model that already starts with the brand is not prefixed twice.
            DeviceTitle = First(model.StartsWith(maker, StringComparison.OrdinalIgnoreCase) ? model : $"{maker} {model}".Trim(), serial);
            // The first non-blank of four vendor keys is used; when none is set, HasMarketName is
            // false.
            MarketName = First(Prop("ro.product.marketname"), Prop("ro.product.vendor.marketname"),
                Prop("ro.config.marketing_name"), Prop("ro.vendor.oplus.market.name"));
            AndroidText = release.Length > 0 ? "Android " + release : "";
            // Blank parts are dropped so no stray separators appear. For example, SDK 33, no patch
            // and platform "x" give "API 33 · x".
            DeviceFactsText = string.Join(" · ", new[]
            {
                sdk > 0 ? $"API {sdk}" : "",
                patch.Length > 0 ? "Güvenlik yaması " + patch : "",
                platform,
            }.Where(part => part.Length > 0));
            Specs.Clear();
            Specs.Add(new SpecLine("Model", First(model, "Okunamadı")));
            Specs.Add(new SpecLine("Android", release.Length > 0 ? $"{release} (API {sdk})" : "Okunamadı"));
            Specs.Add(new SpecLine("Güvenlik yaması", First(patch, "Okunamadı"), patch.Length > 0 ? "text" : "warn"));
            Specs.Add(new SpecLine("İşlemci", First(platform, abi, "Okunamadı")));
            Fill(LinkInfo,
            [
                new DeviceInfoItem("Seri numarası · Serial", serial),
                new DeviceInfoItem("ADB durumu · ADB state", "Yetkili · Authorized"),
                new DeviceInfoItem("Bağlantı · Transport", serial.Contains(':') ? "Ağ (kablosuz ADB) · Network" : "USB"),
            ]);
            Fill(IdentityInfo,
            [
                new DeviceInfoItem("Üretici · Manufacturer", manufacturer),
                new DeviceInfoItem("Marka · Brand", brand),
                new DeviceInfoItem("Model", model),
                new DeviceInfoItem("Pazar adı · Market name", MarketName),
                new DeviceInfoItem("Cihaz kodu · Device", Prop("ro.product.device")),
                new DeviceInfoItem("IMEI 1", imeis.ElementAtOrDefault(0)),
                new DeviceInfoItem("IMEI 2", imeis.ElementAtOrDefault(1)),
            ]);
            Fill(SystemInfo,
            [
                new DeviceInfoItem("Android sürümü · Version", release),
                new DeviceInfoItem("API düzeyi · API level", sdk > 0 ? sdk.ToString() : null),
                new DeviceInfoItem("Güvenlik yaması · Security patch", patch),
                new DeviceInfoItem("Yapı · Build", Prop("ro.build.display.id")),
                new DeviceInfoItem("Parmak izi · Fingerprint", Prop("ro.build.fingerprint")),
                new DeviceInfoItem("İşlemci · Platform", platform),
                new DeviceInfoItem("Mimari · ABI", abi),
                new DeviceInfoItem("Doğrulanmış önyükleme · Verified boot", boot,
                    boot is "green" ? DeviceInfoState.Read : DeviceInfoState.Warn),
                new DeviceInfoItem("Depolama şifreleme · Encryption", crypto,
                    crypto is "encrypted" ? DeviceInfoState.Read : DeviceInfoState.Warn),
            ]);
        });
        // Runs after the card is filled, so HasDeviceInfo and the Show* flags reflect the new
        // groups.
        NotifyDevice();
    }

    private void WriteDeviceSummary(string serial)
    {
        // Skips a phone that has changed meanwhile, and a read that failed and left _props unset.
        if (DeviceGone(serial) || _props is null) return;
        // This is the user-visible line, such as "Acme X1 (Market) · Android 13", with fallbacks
        // when the title or the version is blank.
        Write("Usb", $"{First(DeviceTitle, "Telefon")}{(HasMarketName ? $" ({MarketName})" : "")} · {First(AndroidText, "Android ?")}", "text", monitor: false);
        // With monitor at its default this goes only to the technical log.
        Write("Usb", $"Parmak izi {First(_props.GetValueOrDefault("ro.build.fingerprint"), "?")} · güvenlik yaması {First(_props.GetValueOrDefault("ro.build.version.security_patch"), "?")}", "muted");
    }

    /// <summary>
    /// The computed properties have no setters that raise notifications, so this must be called
    /// after any change to _adbSerial, NeedsAuth, the card or _device. It also refreshes whether
    /// each command can execute.
    /// </summary>
    private void NotifyDevice()
    {
        OnPropertyChanged(nameof(LinkTone));
        OnPropertyChanged(nameof(LinkCaption));
        OnPropertyChanged(nameof(LinkDetail));
        OnPropertyChanged(nameof(HasDeviceInfo));
        OnPropertyChanged(nameof(CanRun));
        OnPropertyChanged(nameof(ShowIdle));
        OnPropertyChanged(nameof(ShowDeviceCard));
        OnPropertyChanged(nameof(ShowScanHint));
        OnPropertyChanged(nameof(ShowSiteAction));
        OnPropertyChanged(nameof(ShowApkAction));
        OnPropertyChanged(nameof(HasSites));
        NotifyCommands();
    }
}
