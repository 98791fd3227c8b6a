namespace PelbeRix.Core.Models;

/// <summary>
/// The keys of settings.json; AdbPath and FastbootPath point the tool locator at a toolkit.
/// </summary>
public sealed class AppSettings
{
    public string Language { get; set; } = "tr";
    public string? AdbPath { get; set; }
    public string? FastbootPath { get; set; }
    public bool AutoScan { get; set; } = true;
    public bool ConfirmReboot { get; set; }

    public AppSettings Clone() => (AppSettings)MemberwiseClone();
}
