/*
 * Wires the infrastructure into a Microsoft.Extensions.DependencyInjection container. Every
 * registration is a singleton, so one instance of each store, client, service and coordinator
 * lives for the container's lifetime. PelbeRixDatabase is registered by its concrete type, so its
 * constructor, and with it schema setup, runs once, when it is first resolved. Partition, backup,
 * flash and chipset work is bound to Unavailable placeholder implementations.
 */
using Microsoft.Extensions.DependencyInjection;
using PelbeRix.Application.Detection;
using PelbeRix.Application.Jobs;
using PelbeRix.Application.Session;
using PelbeRix.Application.Settings;
using PelbeRix.Core.Abstractions;
using PelbeRix.Core.Models;
using PelbeRix.Infrastructure.Adb;
using PelbeRix.Infrastructure.Data;
using PelbeRix.Infrastructure.Drivers;
using PelbeRix.Infrastructure.Engines;
using PelbeRix.Infrastructure.Firmware;
using PelbeRix.Infrastructure.Fastboot;
using PelbeRix.Infrastructure.Tools;
using PelbeRix.Infrastructure.Usb;

namespace PelbeRix.Infrastructure.DependencyInjection;

public static class PelbeRixServiceCollectionExtensions
{
    public static IServiceCollection AddPelbeRix(this IServiceCollection services)
    {
        services.AddSingleton<PelbeRixDatabase>();
        services.AddSingleton<IServiceJobStore, SqliteJobStore>();
        services.AddSingleton<IServiceRecordStore, SqliteServiceRecordStore>();
        services.AddSingleton<IDeviceProfileRepository, SqliteProfileRepository>();
        services.AddSingleton<ISettingsStore, JsonSettingsStore>();
        services.AddSingleton<IToolLocator, ToolLocator>();
        services.AddSingleton<IUsbDeviceMonitor, WmiUsbMonitor>();
        services.AddSingleton<IAdbClient, AdbClient>();
        services.AddSingleton<IFastbootClient, FastbootClient>();
        services.AddSingleton<IFirmwareAnalyzer, FirmwareAnalyzer>();
        services.AddSingleton<IDriverInspector, DriverInspector>();
        services.AddSingleton<IDeviceDetector, DeviceDetector>();
        services.AddSingleton<IdentityReader>();
        services.AddSingleton<PreflightService>();
        services.AddSingleton<DeviceSessionStore>();
        services.AddSingleton<ReadInfoService>();
        services.AddSingleton<FirmwareJobService>();
        services.AddSingleton<DetectionCoordinator>();
        services.AddSingleton<IPartitionManager, UnavailablePartitionManager>();
        services.AddSingleton<IBackupEngine, UnavailableBackupEngine>();
        services.AddSingleton<IFlashEngine, UnavailableFlashEngine>();
        // Four ready-made instances share one interface. Resolving IEnumerable<IChipsetEngine>
        // yields all four in this order, while resolving a single IChipsetEngine returns the last
        // one registered, Samsung.
        services.AddSingleton<IChipsetEngine>(new UnavailableChipsetEngine("MediaTek", ChipsetFamily.MediaTek));
        services.AddSingleton<IChipsetEngine>(new UnavailableChipsetEngine("Qualcomm", ChipsetFamily.Qualcomm));
        services.AddSingleton<IChipsetEngine>(new UnavailableChipsetEngine("Unisoc", ChipsetFamily.Unisoc));
        services.AddSingleton<IChipsetEngine>(new UnavailableChipsetEngine("Samsung", ChipsetFamily.Samsung));
        // Returns the same collection so registration calls can be chained.
        return services;
    }
}
