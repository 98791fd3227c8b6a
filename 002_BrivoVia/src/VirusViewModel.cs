using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeRix.Core;
using PelbeRix.Core.Abstractions;
using PelbeRix.Core.Models;
using PelbeRix.Core.Security;

namespace BrivoVia;

public partial class VirusViewModel : ObservableObject
{
    [RelayCommand]
    private void SetFilter(string? key)
    {
        string next = ResultFilter.Normalize(key);
        // Clearing the query already triggers ApplyFilter through OnQueryChanged, but with the old
        // filter; the explicit call at the end applies the new one.
        Query = "";
        // Choosing the active filter again toggles back to "all"; choosing "all" while it is
        // active keeps it at "all".
        Filter = Filter == next && next != "all" ? "all" : next;
        // SetFilter always switches to the full view and shows all apps, whatever view was active.
        View = "view-full";
        ShowAllApps = true;
        Selected = null;
        ApplyFilter();
    }

    public string ScoreMeaning =>
        "Puan; tehdit ve inceleme sonuçları, cihaz güvenlik ayarları ve reklam bildirimi gönderen sitelerden hesaplanan özet bir göstergedir (80+ güvenli, 50–79 dikkat, 50 altı riskli). Tek başına hiçbir uygulamanın kaldırılmasına neden olmaz; kaldırma yalnızca uygulamanın kendi kanıtına ve sizin onayınıza bağlıdır.";

    [RelayCommand]
    private async Task ScanAsync()
    {
        await LoadAsync();
    }

    [RelayCommand]
    private async Task RetryAsync()
    {
        if (IsBusy) return;
        Write("Usb", NeedsAuth ? "Bağlantı yenileniyor. Telefonda USB hata ayıklama iznini onaylayın." : "Cihaz yeniden aranıyor.", "text");

        if (NeedsAuth)
        {
            // A nudge failure is only logged, so the probe still runs.
            try { await _adb.NudgeAsync(); }
            catch (Exception ex) { Write("Usb", "Bağlantı yenilenemedi: " + ex.Message, "warn"); }
        }

        await ProbeDeviceAsync();

        // The serial is read after probing, because probing can change or clear it; info is
        // refreshed only when a device was found and nothing else holds IsBusy.
        var serial = _adbSerial;
        if (serial is not null && !IsBusy)
            await RefreshDeviceInfoAsync(serial);
    }

    [RelayCommand]
    private async Task RemoveThreatsAsync()
    {
        var targets = Rows.Where(row => row.Selected && row.Level == ScanLevel.Threat).ToList();
        if (targets.Count == 0 || IsBusy) { Status = "Temizlenecek tehdit işaretli değil."; return; }
        await RemoveGatedAsync(targets, true);
    }

    [RelayCommand]
    private async Task RemoveSelectedAsync()
    {
        var targets = Rows.Where(row => row.Selected && row.Level != ScanLevel.Threat).ToList();
        if (targets.Count == 0 || IsBusy) { Status = "Silinecek uygulama seçilmedi."; return; }
        await RemoveGatedAsync(targets, true);
    }

    [RelayCommand]
    private async Task RebootAsync()
    {
        var serial = _adbSerial;
        if (DeviceGone(serial) || IsBusy) return;
        if (!await AskAsync("Telefon yeniden başlatılacak", "Kablo takılı kalsın.")) return;

        IsBusy = true;
        // The epoch is captured so that only the run that set IsBusy clears it; if _epoch moves
        // during the reboot, that later state owns the busy flag.
        int epoch = _epoch;
        try
        {
            // The phone-side status is closed before the reboot command, because the link drops
            // once the phone restarts.
            await PhoneStatusAsync(serial!, "close");
            await _adb.RebootAsync(serial!);
            NeedsReboot = false;
            Status = "Telefon yeniden başlatılıyor.";
            Write("Usb", "Telefon yeniden başlatılıyor.", "ok");
        }
        catch (Exception ex) { Write("Usb", ex.Message, "bad"); }
        finally { if (epoch == _epoch) IsBusy = false; }
    }

    [RelayCommand]
    private void MarkSafe()
    {
        var marked = Rows.Where(row => row.Selected).ToList();
        // When nothing is ticked, the row under the cursor is used instead.
        if (marked.Count == 0 && Selected is not null) marked.Add(Selected);
        if (marked.Count == 0) { Status = "Önce listeden uygulama işaretle."; return; }

        foreach (var row in marked)
        {
            // Adding the package to the trusted set before re-evaluating with TrustAssessment.User
            // makes the new level reflect the user's trust.
            _safe.Add(row.PackageName);
            row.Apply(SecurityEngine.Evaluate(Facts(row), TrustAssessment.User));
            row.Selected = false;
        }
        SaveSafe();
        Recount();
        ApplyFilter();
        Status = "İşaretlenenler bir daha tehdit sayılmayacak.";
        Write("Sonuç", Status, "ok");
    }
}
