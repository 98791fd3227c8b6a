/*
 * Runs the fastboot executable found by IToolLocator through ProcessRunner to list devices, read
 * all variables and reboot. Each call looks up the executable again, throws
 * InvalidOperationException when it is missing, and passes its own timeout in milliseconds.
 */
using PelbeRix.Core.Abstractions;
using PelbeRix.Core.Models;
using PelbeRix.Core.Parsing;
using PelbeRix.Infrastructure.Process;

namespace PelbeRix.Infrastructure.Fastboot;

public sealed class FastbootClient : IFastbootClient
{
    private readonly IToolLocator _tools;
    public FastbootClient(IToolLocator tools) { _tools = tools; }

    public async Task<IReadOnlyList<FastbootListedDevice>> ListDevicesAsync(CancellationToken cancellationToken)
    {
        var result = await RunAsync(["devices"], cancellationToken, timeoutMs: 15_000);
        // Stdout and stderr are joined because fastboot may print its output on either stream;
        // GetVariablesRawAsync below joins them the same way.
        return FastbootVariableParser.ParseDevices(result.Stdout + Environment.NewLine + result.Stderr);
    }

    public async Task<string> GetVariablesRawAsync(string serial, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        var result = await RunAsync(["-s", serial, "getvar", "all"], cancellationToken, timeoutMs: 20_000);
        return result.Stdout + Environment.NewLine + result.Stderr;
    }

    public Task RebootAsync(string serial, FastbootRebootTarget target, CancellationToken cancellationToken)
    {
        SerialRules.Ensure(serial);
        // An unlisted target throws here, before any process is started.
        string[] args = target switch
        {
            FastbootRebootTarget.System => ["-s", serial, "reboot"],
            FastbootRebootTarget.Recovery => ["-s", serial, "reboot", "recovery"],
            FastbootRebootTarget.Bootloader => ["-s", serial, "reboot-bootloader"],
            _ => throw new ArgumentOutOfRangeException(nameof(target))
        };
        // The Task<ProcessResult> is returned as a plain Task, so callers do not see the process
        // output.
        return RunAsync(args, cancellationToken, timeoutMs: 20_000);
    }

    private async Task<ProcessResult> RunAsync(IReadOnlyList<string> args, CancellationToken cancellationToken, int timeoutMs)
    {
        var executable = _tools.FindFastboot() ?? throw new InvalidOperationException("fastboot.exe was not found.");
        return await ProcessRunner.RunAsync(executable, args, cancellationToken, timeoutMs);
    }
}
