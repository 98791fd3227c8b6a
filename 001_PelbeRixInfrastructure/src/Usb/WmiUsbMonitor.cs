using System.Management;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using PelbeRix.Core.Abstractions;
using PelbeRix.Core.Models;

namespace PelbeRix.Infrastructure.Usb;

/// <summary>
/// Lists the USB plug-and-play devices through WMI (Win32_PnPEntity) with their driver error code
/// (ConfigManagerErrorCode) and the VID/PID from the device id. Windows only.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class WmiUsbMonitor : IUsbDeviceMonitor
{
    public IReadOnlyList<UsbDeviceInfo> Snapshot()
    {
        using var searcher = new ManagementObjectSearcher(
            "SELECT Name, DeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB%'");
        var devices = new List<UsbDeviceInfo>();
        foreach (var item in searcher.Get())
        {
            using (item)
            {
                var id = item["DeviceID"] as string ?? "";
                var vid = Vid().Match(id);
                var pid = Pid().Match(id);
                devices.Add(new UsbDeviceInfo(
                    item["Name"] as string ?? id,
                    item["ConfigManagerErrorCode"] is uint code ? (int)code : null,
                    vid.Success ? vid.Groups[1].Value.ToUpperInvariant() : null,
                    pid.Success ? pid.Groups[1].Value.ToUpperInvariant() : null));
            }
        }
        return devices;
    }

    [GeneratedRegex("VID_([0-9A-Fa-f]{4})")]
    private static partial Regex Vid();

    [GeneratedRegex("PID_([0-9A-Fa-f]{4})")]
    private static partial Regex Pid();
}
