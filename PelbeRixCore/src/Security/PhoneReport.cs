namespace PelbeRix.Core.Security;

/// <summary>
/// What the on-phone helper reports, and where APK backups are kept on this computer.
/// </summary>
public static partial class PhoneReport
{
    /// <summary>
    /// %LocalAppData%\PelbeRix\backups: APKs saved before removal, one &lt;package&gt;.apk each.
    /// </summary>
    public static string BackupDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeRix", "backups");
}
