namespace PelbeRix.Core.Security;

/// <summary>
/// Which package names and APK paths may reach a device command line, and which packages are never
/// removed.
/// </summary>
public static partial class PackageGuard
{
    /// <summary>
    /// Packages the phone needs to work: never uninstalled, disabled or reinstalled from a backup.
    /// </summary>
    private static readonly HashSet<string> Critical = new(StringComparer.Ordinal)
    {
        "android", "com.android.systemui", "com.android.settings", "com.android.phone", "com.android.shell",
        "com.android.vending", "com.google.android.gms", "com.google.android.gsf",
        "com.android.packageinstaller", "com.google.android.packageinstaller",
        "com.android.permissioncontroller", "com.google.android.permissioncontroller",
        "com.android.providers.settings", "com.android.providers.telephony", "com.android.providers.contacts",
        "com.android.providers.media", "com.android.server.telecom", "com.android.bluetooth", "com.android.nfc",
        "com.android.webview", "com.google.android.webview", "com.android.inputmethod.latin",
        "com.google.android.inputmethod.latin", "com.android.launcher3", "com.google.android.apps.nexuslauncher",
        "com.sec.android.app.launcher", "com.miui.home", "com.android.keychain", "com.android.certinstaller"
    };

    /// <summary>
    /// Java-style package name: two or more dot-separated segments, each a letter followed by
    /// letters, digits or underscores.
    /// </summary>
    public static bool IsSafeName(string packageName)
    {
        if (string.IsNullOrEmpty(packageName) || packageName.Length > 255) return false;
        var segments = packageName.Split('.');
        return segments.Length >= 2 && segments.All(segment =>
            segment.Length > 0 && char.IsAsciiLetter(segment[0]) &&
            segment.All(character => char.IsAsciiLetterOrDigit(character) || character == '_'));
    }

    public static bool IsCritical(string packageName) => Critical.Contains(packageName);

    /// <summary>
    /// Never removed: the critical packages and the scanner helper the scan itself runs on.
    /// </summary>
    public static bool IsBlocked(string packageName) =>
        IsCritical(packageName) || packageName == "com.pelberix.scan";

    /// <summary>
    /// A user app (installed under /data/app) with a safe name that is not blocked.
    /// </summary>
    public static bool CanUninstall(string packageName, string apkPath) =>
        IsSafeName(packageName) && !IsBlocked(packageName) && IsUserAppPath(apkPath) && IsListedPath(apkPath);

    public static bool IsUserAppPath(string remotePath) =>
        remotePath.StartsWith("/data/app/", StringComparison.Ordinal);

    /// <summary>
    /// An APK path as `pm list packages -f` lists it, under an app folder, with only characters the
    /// device shell takes literally: "/data/app/x-1/base.apk" or "/system/app/Foo/Foo.apk" pass, any
    /// path with "..", a space, a quote or a semicolon fails.
    /// </summary>
    public static bool IsListedPath(string remotePath) =>
        (remotePath.StartsWith("/data/app/", StringComparison.Ordinal) ||
         remotePath.StartsWith("/system/", StringComparison.Ordinal) ||
         remotePath.StartsWith("/system_ext/", StringComparison.Ordinal) ||
         remotePath.StartsWith("/product/", StringComparison.Ordinal) ||
         remotePath.StartsWith("/vendor/", StringComparison.Ordinal)) &&
        remotePath.EndsWith(".apk", StringComparison.Ordinal) &&
        remotePath.Length < 300 &&
        !remotePath.Contains("..", StringComparison.Ordinal) &&
        remotePath.All(character => char.IsAsciiLetterOrDigit(character) ||
            character is '.' or '_' or '-' or '/' or '+' or '=' or '~');
}
