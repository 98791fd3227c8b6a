using PelbeRix.Core.Models;

namespace PelbeRix.Core.Abstractions;

/// <summary>
/// The USB devices present now; an ErrorCode above 0 is a driver fault.
/// </summary>
public interface IUsbDeviceMonitor
{
    IReadOnlyList<UsbDeviceInfo> Snapshot();
}
