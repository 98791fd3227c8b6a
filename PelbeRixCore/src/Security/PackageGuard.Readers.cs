namespace PelbeRix.Core.Security;

/// <summary>What <c>dumpsys package</c> says an app may do that weighs in its verdict.</summary>
public sealed class AppBehavior
{
    /// <summary>Declares an accessibility service (can read and drive the screen).</summary>
    public bool Accessibility { get; init; }
    /// <summary>Declares a device-admin receiver (can lock the phone and resist removal).</summary>
    public bool DeviceAdmin { get; init; }
    /// <summary>Declares a notification-listener service (reads every notification).</summary>
    public bool NotificationListener { get; init; }
    /// <summary>Asks to draw over other apps (SYSTEM_ALERT_WINDOW).</summary>
    public bool Overlay { get; init; }
    /// <summary>Asks to install other apps (REQUEST_INSTALL_PACKAGES).</summary>
    public bool InstallPackages { get; init; }
    /// <summary>Starts itself at boot (RECEIVE_BOOT_COMPLETED).</summary>
    public bool BootStart { get; init; }
}

public static partial class PackageGuard
{
    /// <summary>
    /// Reads one <c>pm list packages -f</c> line, <c>package:&lt;apk path&gt;=&lt;name&gt;</c>. The
    /// path may itself hold '=' (<c>/data/app/~~Ab==/...</c>), so the name follows the last one.
    /// </summary>
    public static bool TryParse(string line, out string packageName, out string apkPath)
    {
        packageName = apkPath = "";
        var text = line.Trim();
        if (!text.StartsWith("package:", StringComparison.Ordinal)) return false;
        var split = text.LastIndexOf('=');
        if (split <= 8 || split == text.Length - 1) return false;
        var path = text[8..split];
        var name = text[(split + 1)..];
        if (!path.StartsWith('/') || !IsSafeName(name)) return false;
        packageName = name;
        apkPath = path;
        return true;
    }

    /// <summary>The names in <c>pm list packages -s</c> lines (<c>package:&lt;name&gt;</c>); other lines are skipped.</summary>
    public static HashSet<string> ParsePackageNames(IReadOnlyList<string> lines)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            var text = line.Trim();
            if (!text.StartsWith("package:", StringComparison.Ordinal)) continue;
            if (IsSafeName(text[8..])) names.Add(text[8..]);
        }
        return names;
    }

    /// <summary>
    /// App labels from <c>dumpsys package</c>: the <c>nonLocalizedLabel=</c> of a package's item
    /// dump ("labelRes=0x7f12 nonLocalizedLabel=Foo icon=0x7f08 banner=0x0"). Apps whose label is
    /// a resource, or dumps without that line, give none; the caller then falls back.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ReadLabels(string packageCatalog)
    {
        const string key = "nonLocalizedLabel=";
        var labels = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, lines) in PackageDump.Packages(packageCatalog))
        {
            var line = lines.FirstOrDefault(item => item.Contains(key, StringComparison.Ordinal));
            if (line is null) continue;
            var text = line[(line.IndexOf(key, StringComparison.Ordinal) + key.Length)..];
            var end = text.IndexOf(" icon=0x", StringComparison.Ordinal);
            var label = (end < 0 ? text : text[..end]).Trim();
            if (label is not ("" or "null")) labels.TryAdd(name, label);
        }
        return labels;
    }

    /// <summary>
    /// Per package, the abilities <c>dumpsys package</c> shows: the services and receivers it files
    /// under the accessibility, notification-listener and device-admin actions, and the overlay,
    /// install and boot permissions it requests.
    /// </summary>
    public static IReadOnlyDictionary<string, AppBehavior> ReadBehaviors(string packageCatalog)
    {
        var actions = PackageDump.ComponentActions(packageCatalog);
        var behaviors = new Dictionary<string, AppBehavior>(StringComparer.Ordinal);
        foreach (var (name, lines) in PackageDump.Packages(packageCatalog))
        {
            var requested = PackageDump.Section(lines, "requested permissions")
                .Select(line => line.Split(':', ' ')[0])
                .ToHashSet(StringComparer.Ordinal);
            actions.TryGetValue(name, out var filed);
            behaviors.TryAdd(name, new AppBehavior
            {
                Accessibility = filed?.Contains("android.accessibilityservice.AccessibilityService") == true,
                DeviceAdmin = filed?.Contains("android.app.action.DEVICE_ADMIN_ENABLED") == true,
                NotificationListener = filed?.Contains("android.service.notification.NotificationListenerService") == true,
                Overlay = requested.Contains("android.permission.SYSTEM_ALERT_WINDOW"),
                InstallPackages = requested.Contains("android.permission.REQUEST_INSTALL_PACKAGES"),
                BootStart = requested.Contains("android.permission.RECEIVE_BOOT_COMPLETED"),
            });
        }
        return behaviors;
    }
}
