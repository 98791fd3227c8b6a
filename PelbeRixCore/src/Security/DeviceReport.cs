namespace PelbeRix.Core.Security;

/// <summary>The outcome of a device check. Clean ones are not shown; Blocked ones come first.</summary>
public enum CheckState { Clean, Unknown, Warn, Blocked }

/// <summary>One device security check, with the allowed shell commands that fix it.</summary>
public sealed class DeviceCheck
{
    public string Key { get; init; } = "";
    public string Title { get; init; } = "";
    /// <summary>The value read from the phone, as shown.</summary>
    public string Value { get; init; } = "";
    public CheckState State { get; init; }
    public string Detail { get; init; } = "";
    public string Advice { get; init; } = "";
    /// <summary>Commands that fix the check; each is one that <see cref="DeviceAudit.IsAllowedFix"/> accepts.</summary>
    public IReadOnlyList<string> Fix { get; init; } = [];
    public bool CanFix => Fix.Count > 0;
}

/// <summary>A site allowed to send web-push notifications through a browser's notification channel.</summary>
/// <param name="Origin">The site, e.g. "https://example.com".</param>
/// <param name="Browser">The browser package that holds the channel.</param>
/// <param name="Active">The channel can still notify (not muted, not deleted).</param>
/// <param name="Spam">The site has pushed notifications (posted ones are in the dump).</param>
/// <param name="CanBlock">The channel is a web channel of a known browser, so it may be muted.</param>
public sealed record PushSite(string Origin, string Browser, string ChannelId, bool Active, bool Spam, bool CanBlock);

/// <summary>What <see cref="DeviceAudit.Parse"/> read from the phone.</summary>
public sealed class DeviceReport
{
    /// <summary>The report used when the security state could not be read.</summary>
    public static DeviceReport Empty { get; } = new();

    public IReadOnlyList<DeviceCheck> Checks { get; init; } = [];
    public IReadOnlyList<PushSite> Sites { get; init; } = [];
    /// <summary>Spam sites that can still notify through a browser whose notifications are on.</summary>
    public IReadOnlyList<PushSite> ActiveSpam { get; init; } = [];
    /// <summary>Browsers whose notification permission is off.</summary>
    public IReadOnlySet<string> BlockedBrowsers { get; init; } = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>APK files found on shared storage.</summary>
    public IReadOnlyList<string> ApkFiles { get; init; } = [];
}
