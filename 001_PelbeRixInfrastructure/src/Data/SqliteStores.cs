using PelbeRix.Core.Abstractions;

namespace PelbeRix.Infrastructure.Data;

/// <summary>
/// The store over the service_jobs and service_job_events tables.
/// </summary>
public sealed class SqliteJobStore : IServiceJobStore;

/// <summary>
/// The store over the service_records table.
/// </summary>
public sealed class SqliteServiceRecordStore : IServiceRecordStore;

/// <summary>
/// The repository over the devices, service_profiles and usb_modes tables.
/// </summary>
public sealed class SqliteProfileRepository : IDeviceProfileRepository;
