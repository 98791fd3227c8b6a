// Plain stand-in for the BrivoVia live behaviour observer (no engine package can be had). It checks
// that the phone is connected, waits out the watch window and reports no behaviour: it records none.
using PelbeRix.Core.Models;
using PelbeRix.Infrastructure.Adb;
using PelbeRix.Scan.Core.BrivoVia;
using PelbeRix.Scan.Core.BrivoVia.Engine;

namespace PelbeRix.Scan.Core;

public sealed record PhoneWatch(TimeSpan Interval, TimeSpan Timeout);

public sealed class DeviceScanner
{
    private readonly AdbClient _adb;

    public DeviceScanner(AdbClient adb, BrivoViaEngine? engine)
    {
        _adb = adb;
    }

    public async Task<IReadOnlyList<CorrelationReport>> ObserveAsync(string adbPath, string serial, IProgress<string> progress,
        CancellationToken cancellationToken, PhoneWatch watch)
    {
        using (var probe = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            probe.CancelAfter(watch.Timeout);
            var devices = await _adb.ListDevicesAsync(probe.Token).ConfigureAwait(false);
            if (!devices.Any(device => device.Serial == serial && device.State == AdbState.Device))
                throw new InvalidOperationException("Telefon bağlı değil; canlı gözlem yapılamadı.");
        }

        await Task.Delay(watch.Interval, cancellationToken).ConfigureAwait(false);
        progress.Report($"Bu kurulumdaki gözlemci davranış kaydetmez; {watch.Interval.TotalSeconds:0} sn izlendi, sinyal yok.");
        return [];
    }
}
