using PelbeRix.Application.Settings;
using PelbeRix.Core.Abstractions;
using PelbeRix.Core.Models;
using PelbeRix.Infrastructure.Tools;

namespace Security.Tests.Infrastructure;

/// <summary>
/// A temp folder with a settings.json pointing the tool locator at stubs/adb and stubs/fastboot.
/// </summary>
public sealed class Phone : IDisposable
{
    public static readonly string Root = FindRoot();

    public string Dir { get; } = Directory.CreateTempSubdirectory("pelberix-phone").FullName;
    public JsonSettingsStore Settings { get; }
    public ToolLocator Tools { get; }

    public Phone()
    {
        Settings = new JsonSettingsStore(Path.Combine(Dir, "settings.json"));
        Settings.Save(new AppSettings
        {
            AdbPath = Path.Combine(Root, "stubs", "adb", "adb"),
            FastbootPath = Path.Combine(Root, "stubs", "fastboot", "fastboot")
        });
        Tools = new ToolLocator(Settings);
    }

    public void Dispose() => Directory.Delete(Dir, true);

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Security.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }
}

/// <summary>
/// A locator that counts lookups, to show a refused call never reached the point of starting adb.
/// </summary>
public sealed class CountingLocator(string? adb = null) : IToolLocator
{
    public int Calls;
    public string? FindAdb() { Calls++; return adb; }
    public string? FindFastboot() { Calls++; return null; }
}
