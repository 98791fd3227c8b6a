using System.Text.RegularExpressions;

namespace PelbeRix.Core.Security;

/// <summary>
/// The device checks: which browsers' notifications may be blocked, which channels are web-push
/// channels, and the exact fix commands the audit may hand out.
/// </summary>
public static partial class DeviceAudit
{
    /// <summary>
    /// The browsers whose notification permission the security-state dump reads.
    /// </summary>
    public static IReadOnlyList<string> Browsers { get; } =
    [
        "com.android.chrome", "com.chrome.beta", "com.sec.android.app.sbrowser", "com.microsoft.emmx",
        "com.opera.browser", "com.opera.mini.native", "com.brave.browser", "com.yandex.browser",
        "com.UCMobile.intl", "com.mi.globalbrowser", "com.heytap.browser", "com.vivo.browser", "com.huawei.browser"
    ];

    /// <summary>
    /// Every fix the audit may offer, each undoing one risky setting the security-state dump reads:
    /// developer options, the package verifier, a global proxy and an always-on VPN.
    /// </summary>
    private static readonly IReadOnlyList<string> AllowedFixes =
    [
        "settings put global development_settings_enabled 0",
        "settings put global package_verifier_enable 1",
        "settings put global http_proxy :0",
        "settings delete global global_http_proxy_host",
        "settings delete global global_http_proxy_port",
        "settings delete secure always_on_vpn_app",
        "settings put secure always_on_vpn_lockdown 0"
    ];

    /// <summary>
    /// A site's web-push channel as browsers name it: "web:", the site's http(s) origin and an optional
    /// ";" and creation time, e.g. "web:https://news.example;1683052011000". Nothing else passes, so
    /// the id holds no quote or space when it is handed to the device shell in single quotes.
    /// </summary>
    public static bool IsWebChannel(string channelId) => WebChannel().IsMatch(channelId);

    public static bool IsAllowedFix(string command) => AllowedFixes.Contains(command, StringComparer.Ordinal);

    [GeneratedRegex(@"^web:https?://[A-Za-z0-9.-]{1,253}(:[0-9]{1,5})?(;[0-9]{1,19})?\z")]
    private static partial Regex WebChannel();
}
