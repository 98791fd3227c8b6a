/*
 * Defines the adb bridge the scanner drives: listing devices, reading properties, IMEIs and
 * package lists, hashing and pulling remote files, installing and enabling packages, controlling
 * the phone-side scanner, applying fixes and removing packages. Every call except ListDevicesAsync
 * and NudgeAsync takes a device serial first, and every async call takes a CancellationToken. The
 * four LastInstall string properties take no serial.
 */
using PelbeRix.Core.Models;
using PelbeRix.Core.Parsing;

namespace PelbeRix.Core.Abstractions;

/// <summary>
/// Every public call of the ADB client; each serial-taking call checks the serial first and runs one
/// adb process with its own timeout.
/// </summary>
public interface IAdbClient
{
    /// <summary>
    /// Takes no serial; this is where serials for the other calls come from.
    /// </summary>
    Task<IReadOnlyList<AdbListedDevice>> ListDevicesAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The token is optional here, unlike most calls.
    /// </summary>
    Task NudgeAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyDictionary<string, string>> GetPropertiesAsync(string serial, CancellationToken cancellationToken);
    Task<IReadOnlyList<string>> ReadImeisAsync(string serial, CancellationToken cancellationToken);
    /// <summary>
    /// With no target given, the reboot goes to AdbRebootTarget.System.
    /// </summary>
    Task RebootAsync(string serial, AdbRebootTarget target = AdbRebootTarget.System, CancellationToken cancellationToken = default);
    Task<string> ReadBatteryAsync(string serial, CancellationToken cancellationToken);
    Task<string> ReadProbeAsync(string serial, string probe, CancellationToken cancellationToken);
    Task CaptureScreenAsync(string serial, string destination, CancellationToken cancellationToken);
    Task<IReadOnlyList<string>> ListThirdPartyPackagesAsync(string serial, CancellationToken cancellationToken);
    /// <summary>
    /// Both remote-file reads return nullable values, so callers must handle null.
    /// </summary>
    Task<string?> ReadRemoteSha256Async(string serial, string remotePath, CancellationToken cancellationToken);
    Task<long?> ReadRemoteSizeAsync(string serial, string remotePath, CancellationToken cancellationToken);
    Task<IReadOnlyList<ShellAppInfo>> ReadShellLabelsAsync(string serial, IReadOnlyList<string> packages, CancellationToken cancellationToken);
    Task<IReadOnlyList<string>> ListSystemPackagesAsync(string serial, CancellationToken cancellationToken);
    /// <summary>
    /// Unlike ListThirdPartyPackagesAsync and ListSystemPackagesAsync, this returns one nullable
    /// raw string rather than a list.
    /// </summary>
    Task<string?> ListAllPackagesRawAsync(string serial, CancellationToken cancellationToken);
    Task<string> ReadWindowFocusAsync(string serial, CancellationToken cancellationToken);
    Task<string> ReadPackageCatalogAsync(string serial, CancellationToken cancellationToken);
    Task<string> ReadDumpAsync(string serial, string service, CancellationToken cancellationToken);
    Task<bool> PullFileAsync(string serial, string remotePath, string localPath, CancellationToken cancellationToken);
    Task<bool> InstallPackageAsync(string serial, string apkPath, CancellationToken cancellationToken);
    Task<bool> InstallApkAsync(string serial, string apkPath, CancellationToken cancellationToken);
    /// <summary>
    /// Two separate checks: HasScannerAsync and HasUsableScannerAsync can give different answers
    /// for the same serial.
    /// </summary>
    Task<bool> HasScannerAsync(string serial, CancellationToken cancellationToken);
    Task<bool> HasUsableScannerAsync(string serial, CancellationToken cancellationToken);
    Task<bool> InstallBackupAsync(string serial, string apkPath, CancellationToken cancellationToken);
    /// <summary>
    /// Takes the APK path along with the package name and the wanted enabled flag.
    /// </summary>
    Task<bool> SetPackageEnabledAsync(string serial, string packageName, string apkPath, bool enabled, CancellationToken cancellationToken);
    /// <summary>
    /// restart comes after the token, so leaving it out keeps the usual serial-then-token call
    /// shape.
    /// </summary>
    Task StartScanActivityAsync(string serial, CancellationToken cancellationToken, bool restart = false);
    Task StartIconReadAsync(string serial, CancellationToken cancellationToken);
    Task<string> ReadSecurityStateAsync(string serial, CancellationToken cancellationToken);
    Task<bool> BlockBrowserNotificationsAsync(string serial, string browserPackage, CancellationToken cancellationToken);
    Task<bool> BlockNotificationChannelAsync(string serial, string browserPackage, string channelId, CancellationToken cancellationToken);
    Task<bool> RunAllowedFixAsync(string serial, string command, CancellationToken cancellationToken);
    /// <summary>
    /// Takes a batch of remote paths and returns a list of strings.
    /// </summary>
    Task<IReadOnlyList<string>> DeleteApkFilesAsync(string serial, IReadOnlyList<string> paths, CancellationToken cancellationToken);
    /// <summary>
    /// current and total are passed as separate counts along with a mode and detail text.
    /// </summary>
    Task ShowPhoneStatusAsync(string serial, string mode, string detail, int current, int total, CancellationToken cancellationToken);
    Task<string> ReadScanFileAsync(string serial, string relativePath, CancellationToken cancellationToken);
    Task ClearScanFileAsync(string serial, string relativePath, CancellationToken cancellationToken);
    Task<PackageRemoval> RemoveUserPackageAsync(string serial, string packageName, CancellationToken cancellationToken);
    Task<IReadOnlyList<string>> ReadDexMarkersAsync(string serial, string remoteApkPath, CancellationToken cancellationToken);
    /// <summary>
    /// These results are kept on the client itself, not per call, so a later install call replaces
    /// them.
    /// </summary>
    string LastInstallFailure { get; }
    string LastInstallMethod { get; }
    string LastInstallRaw { get; }
    string LastInstallTrace { get; }
}
