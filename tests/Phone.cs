using PelbeRix.Application.Settings;
using PelbeRix.Infrastructure.Tools;

namespace Security.Tests;

/// <summary>
/// A fresh fake phone per test: a temp folder holding the phone's state, launchers that run
/// stubs/adb and stubs/fastboot with FAKE_PHONE_DIR set to it, and a settings.json pointing the tool
/// locator at those launchers.
/// </summary>
public sealed class Phone : IDisposable
{
    public const string Serial = "R58N12ABCDE";

    internal static readonly string Root = FindRoot();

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
            ["AdbPath"] = Launcher("adb"),
            ["FastbootPath"] = Launcher("fastboot"),
            ["AutoScan"] = true,
            ["ConfirmReboot"] = false
        }));
        Settings = new JsonSettingsStore(settings);
        Tools = new ToolLocator(Settings);
    }

    private string Launcher(string tool)
    {
        var path = Path.Combine(Dir, tool);
        File.WriteAllText(path, $"#!/bin/sh\nFAKE_PHONE_DIR='{Dir}/phone' exec '{Root}/stubs/{tool}/{tool}' \"$@\"\n");
        File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
        return path;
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
