namespace PelbeRix.Core.Models;

/// <summary>
/// One row of `adb devices`.
/// </summary>
public sealed record AdbListedDevice(string Serial, AdbState State);

/// <summary>
/// The state column of `adb devices`; a state adb prints that is not listed here is Unknown.
/// </summary>
public enum AdbState
{
    Unknown,
    Device,
    Offline,
    Unauthorized,
    Recovery,
    Sideload,
    Bootloader
}

/// <summary>
/// One row of `fastboot devices`: the serial and the mode fastboot names (fastboot or fastbootd).
/// </summary>
public sealed record FastbootListedDevice(string Serial, string State);

/// <summary>
/// Download is Samsung's mode; Shutdown powers the phone off.
/// </summary>
public enum AdbRebootTarget
{
    System,
    Recovery,
    Bootloader,
    Download,
    Sideload,
    Shutdown
}

public enum FastbootRebootTarget
{
    System,
    Recovery,
    Bootloader
}

/// <summary>
/// Stopped: the force-stop exited 0. Removed: the uninstall printed Success. Message: the uninstall
/// output when it did not.
/// </summary>
public sealed record PackageRemoval(bool Stopped, bool Disabled, bool Removed, string Message);
