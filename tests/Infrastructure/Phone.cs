using PelbeRix.Application.Settings;
using PelbeRix.Core.Abstractions;
using PelbeRix.Infrastructure.Tools;

namespace Security.Tests.Infrastructure;

/// <summary>
/// A fresh fake phone per test: a temp folder holding the phone's state (FAKE_PHONE_DIR, read by
/// stubs/adb and stubs/fastboot) and a settings.json pointing the tool locator at those stubs. The
/// variable is process-wide, so every test that runs the stubs joins this collection.
/// </summary>
[CollectionDefinition("fake phone", DisableParallelization = true)]
public sealed class PhoneCollection;

public sealed class Phone : IDisposable
{
    public const string Serial = "R58N12ABCDE";

    public static readonly string Root = FindRoot();

    public string Dir { get; } = Directory.CreateTempSubdirectory("pelberix-phone").FullName;
    public JsonSettingsStore Settings { get; }
    public ToolLocator Tools { get; }

    public Phone()
    {
        // Written as the setup kit writes it.
        var settings = Path.Combine(Dir, "settings.json");
        File.WriteAllText(settings, System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["Language"] = "tr",
            ["AdbPath"] = Path.Combine(Root, "stubs", "adb", "adb"),
            ["FastbootPath"] = Path.Combine(Root, "stubs", "fastboot", "fastboot"),
            ["AutoScan"] = true,
            ["ConfirmReboot"] = false
        }));
        Settings = new JsonSettingsStore(settings);
        Tools = new ToolLocator(Settings);
        Environment.SetEnvironmentVariable("FAKE_PHONE_DIR", Path.Combine(Dir, "phone"));
    }

    /// <summary>A file of the phone's storage.</summary>
    public string OnPhone(string remote) => Path.Combine(Dir, "phone", "fs", remote.TrimStart('/'));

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
