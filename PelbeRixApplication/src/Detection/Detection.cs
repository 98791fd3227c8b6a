using PelbeRix.Core.Abstractions;

namespace PelbeRix.Application.Detection;

/// <summary>
/// Detects connected devices and their boot mode.
/// </summary>
public sealed class DeviceDetector : IDeviceDetector;

/// <summary>
/// Reads a device's identity: brand, model, IMEIs and bootloader variables.
/// </summary>
public sealed class IdentityReader;

/// <summary>
/// Checks tools, drivers and mode against a service profile's requirements.
/// </summary>
public sealed class PreflightService;

/// <summary>
/// Reacts to USB changes by detecting the device and holding it in the session.
/// </summary>
public sealed class DetectionCoordinator;
