/*
 * Builds a driver health report from the tool locator and a USB snapshot. Devices whose ErrorCode
 * is set and above zero become issues, and adb and fastboot count as available when their path
 * lookup returns non-null.
 */
using PelbeRix.Core.Abstractions;
using PelbeRix.Core.Models;

namespace PelbeRix.Infrastructure.Drivers;

public sealed class DriverInspector : IDriverInspector
{
    private readonly IToolLocator _tools;
    private readonly IUsbDeviceMonitor _usb;

    public DriverInspector(IToolLocator tools, IUsbDeviceMonitor usb)
    {
        _tools = tools;
        _usb = usb;
    }

    public DriverReport Inspect()
    {
        // The pattern excludes a null ErrorCode, so .Value below always has a value.
        var issues = _usb.Snapshot()
            .Where(device => device.ErrorCode is > 0)
            .Select(device => new DriverIssue(device.Name, device.ErrorCode!.Value, device.Vid, device.Pid))
            .ToList();
        return new DriverReport(
            _tools.FindAdb() is not null,
            _tools.FindAdb(),
            _tools.FindFastboot() is not null,
            _tools.FindFastboot(),
            issues);
    }
}
