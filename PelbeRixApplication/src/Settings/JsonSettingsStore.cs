using System.Text.Json;
using PelbeRix.Core.Abstractions;
using PelbeRix.Core.Models;

namespace PelbeRix.Application.Settings;

/// <summary>
/// The settings in settings.json, with the keys the setup kit writes (Language, AdbPath, FastbootPath,
/// AutoScan, ConfirmReboot). Current reads the file on every call, so a change written by the setup
/// kit is seen at once; a missing or unreadable file gives the defaults.
/// </summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// The default location is PelbeRix\settings.json under the user's roaming application data folder.
    /// </summary>
    public JsonSettingsStore() : this(System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelbeRix", "settings.json")) { }

    public JsonSettingsStore(string path) { _path = path; }

    private readonly string _path;

    public AppSettings Current
    {
        get
        {
            try
            {
                return File.Exists(_path)
                    ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), Options) ?? new AppSettings()
                    : new AppSettings();
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                return new AppSettings();
            }
        }
    }

    public void Save(AppSettings settings)
    {
        var directory = System.IO.Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, Options));
    }
}
