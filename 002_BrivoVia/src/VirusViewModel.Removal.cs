using CommunityToolkit.Mvvm.ComponentModel;

namespace BrivoVia;

public partial class VirusViewModel : ObservableObject
{
    /// <summary>
    /// Shows the question and waits for Answer ("YES" is yes, anything else no); StopPhoneOverlay
    /// answers a pending question with no.
    /// </summary>
    private async Task<bool> AskAsync(string title, string body)
    {
        _ask?.TrySetResult(false);
        var ask = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ask = ask;
        _prompt = new PendingPrompt(ask);
        PromptTitle = title;
        PromptBody = body;
        HasPrompt = true;
        try { return await ask.Task; }
        finally
        {
            // Only the question that is still the current one closes the prompt.
            if (_ask == ask)
            {
                _ask = null;
                _prompt = null;
                HasPrompt = false;
            }
        }
    }

    private sealed class PendingPrompt(TaskCompletionSource<bool> ask)
    {
        public void Complete(string answer) => ask.TrySetResult(answer == "YES");
    }

    /// <summary>
    /// The confirmation text lists at most 4 names; for example, 6 apps show 4 names followed by "…".
    /// </summary>
    private string CompactRemovalBody(IReadOnlyList<AppRow> rows) =>
        $"{rows.Count} uygulama telefondan kaldırılacak: "
        + string.Join(", ", rows.Select(row => row.Name).Take(4)) + (rows.Count > 4 ? " …" : "") + ".";

    /// <summary>
    /// Uninstalls the confirmed apps one by one through RemoveUserPackageAsync; a removed app's row
    /// leaves the results, a failed one shows why.
    /// </summary>
    private async Task DeleteAsync(IReadOnlyList<AppRow> rows, bool manual)
    {
        var serial = _adbSerial;
        if (DeviceGone(serial) || IsBusy || RowsFromOtherDevice(serial) || !RemoveLicensed()) return;
        IsBusy = true;
        var epoch = _epoch;
        var removed = 0;
        try
        {
            for (var index = 0; index < rows.Count; index++)
            {
                if (epoch != _epoch) break;
                var row = rows[index];
                row.IsRemoving = true;
                row.RemovalText = "Kaldırılıyor…";
                row.RemovalDetail = "";
                row.RemovalTone = "muted";
                Status = $"{row.Name} kaldırılıyor ({index + 1}/{rows.Count}).";
                await PhoneStatusAsync(serial!, "clean", row.Name, index + 1, rows.Count);
                var result = await _adb.RemoveUserPackageAsync(serial!, row.PackageName, CancellationToken.None);
                row.IsRemoving = false;
                if (result.Removed)
                {
                    removed++;
                    row.RemovalText = "Kaldırıldı";
                    row.RemovalTone = "ok";
                    row.Selected = false;
                    // The app is gone from the phone, so its row leaves the results.
                    OnUi(() => Rows.Remove(row));
                    Write("Sonuç", row.Name + " kaldırıldı.", "ok", monitor: false);
                    Write("Sonuç", $"{row.PackageName}: kaldırıldı ({(manual ? "kullanıcı seçimi" : "otomatik seçim")}).", "muted");
                }
                else
                {
                    row.RemovalText = "Kaldırılamadı";
                    row.RemovalDetail = result.Message;
                    row.RemovalTone = "bad";
                    Write("Sonuç", row.Name + " kaldırılamadı" + (result.Message.Length > 0 ? ": " + result.Message : "."), "bad", monitor: false);
                }
            }
            await PhoneStatusAsync(serial!, "clean-done", $"{removed} uygulama kaldırıldı", removed, rows.Count);
            _ = CloseHelperLaterAsync(serial!, _epoch);
            Recount();
            ApplyFilter();
            Status = removed == rows.Count
                ? $"{removed} uygulama kaldırıldı."
                : $"{removed}/{rows.Count} uygulama kaldırıldı; kalanlar kaldırılamadı.";
        }
        catch (Exception ex) { Write("Usb", ex.Message, "bad", monitor: false); }
        finally { if (epoch == _epoch) IsBusy = false; }
    }
}
