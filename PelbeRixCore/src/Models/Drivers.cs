namespace PelbeRix.Core.Models;

/// <summary>
/// A USB device as the system lists it; ErrorCode is the driver's problem code (null or 0 for none),
/// Vid and Pid are hex strings.
/// </summary>
public sealed record UsbDeviceInfo(string Name, int? ErrorCode, string? Vid, string? Pid);

public sealed record DriverIssue(string Name, int ErrorCode, string? Vid, string? Pid);

public sealed record DriverReport(
    bool AdbFound, string? AdbPath, bool FastbootFound, string? FastbootPath, IReadOnlyList<DriverIssue> Issues);
