/*
 * Fastboot calls: list devices, read variables as raw text, reboot a serial to a target.
 */
using PelbeRix.Core.Models;

namespace PelbeRix.Core.Abstractions;

public interface IFastbootClient
{
    Task<IReadOnlyList<FastbootListedDevice>> ListDevicesAsync(CancellationToken cancellationToken);
    Task<string> GetVariablesRawAsync(string serial, CancellationToken cancellationToken);
    Task RebootAsync(string serial, FastbootRebootTarget target, CancellationToken cancellationToken);
}
