namespace PelbeRix.Application.Jobs;

/// <summary>
/// Runs the read-info operation as a logged service job.
/// </summary>
public sealed class ReadInfoService;

/// <summary>
/// Runs the firmware-analyze operation as a logged service job.
/// </summary>
public sealed class FirmwareJobService;
