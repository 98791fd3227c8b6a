using PelbeRix.Core.Abstractions;

namespace PelbeRix.Infrastructure.Tools;

/// <summary>
/// Finds adb and fastboot: the paths in the settings first, then the platform-tools folder that the
/// setup kit mirrors under %LocalAppData%\PelbeRix. Nothing is cached, so a tool added or removed
/// while the program runs is seen on the next call.
/// </summary>
public sealed class ToolLocator(ISettingsStore settings) : IToolLocator
{
    public string? FindAdb() => Find(settings.Current.AdbPath, "adb");

    public string? FindFastboot() => Find(settings.Current.FastbootPath, "fastboot");

    private static string? Find(string? configured, string tool)
    {
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return configured;
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeRix", "platform-tools");
        // Windows names the tools adb.exe and fastboot.exe; elsewhere they have no extension.
        return new[] { tool + ".exe", tool }.Select(name => Path.Combine(folder, name)).FirstOrDefault(File.Exists);
    }
}
