/*
 * Turns two text dumps from the phone into a DeviceReport. Parse splits the security-state dump
 * into named @-sections with Sections, and each check helper reads its part through Lines or First
 * and builds one DeviceCheck. The set of trusted packages reaches the VPN, component, role and
 * install checks only as the Untrusted predicate, so those checks never see the set itself. Sites
 * reads the notification dump on its own, and ActiveSpam then filters those sites by the browsers
 * listed in the blocked section. Every Fix list is built through Allowed, so it holds only
 * commands that IsAllowedFix passes.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace PelbeRix.Core.Security;

public static partial class DeviceAudit
{
    /// <summary>
    /// Reads the @-sections of the security-state dump (AdbClient.ReadSecurityStateAsync) and
    /// <c>dumpsys notification</c> into the device checks, the web-push sites, the blocked browsers
    /// and the APK files on storage. Apps in <paramref name="trusted"/> (the phone's system packages
    /// and those the user marked safe) raise no finding for the notification, accessibility, role,
    /// VPN and install checks. A check's Fix holds only commands that <see cref="IsAllowedFix"/> accepts.
    /// </summary>
    public static DeviceReport Parse(string securityState, string notificationDump, IReadOnlySet<string> trusted, DateTime today)
    {
        // Repeated headers merge into one list, and lines before the first header are dropped, so
        // every lookup below sees trimmed, non-empty lines only.
        var sections = Sections(securityState);
        // Only lines under /sdcard/ that end in .apk (the extension in any case) are kept,
        // deduplicated in order of first appearance; for example "/sdcard/Download/x.APK" stays
        // and "/data/app/x.apk" is dropped.
        var apks = Lines(sections, "apks")
            .Where(line => line.StartsWith("/sdcard/", StringComparison.Ordinal) && line.EndsWith(".apk", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.Ordinal).ToList();
        // Only exact names found in Browsers are kept, so any other line in the section is
        // ignored; the set later keeps those browsers' sites out of ActiveSpam.
        var blocked = Lines(sections, "blocked").Where(line => Browsers.Contains(line, StringComparer.Ordinal)).ToHashSet(StringComparer.Ordinal);
        // The patch, root, developer, verifier, proxy and APK-file checks do not consult the
        // trusted set at all.
        bool Untrusted(string package) => !trusted.Contains(package);

        // The list order is the order of Checks in the report. For dev, only "1" counts as on; for
        // verifier, only "0" counts as off. A missing section gives null, which matches neither,
        // so that check reads Clean.
        var checks = new List<DeviceCheck>
        {
            PatchCheck(First(sections, "patch"), today),
            RootCheck(sections),
            Setting("dev", "Geliştirici seçenekleri", First(sections, "dev") == "1", CheckState.Warn,
                "Geliştirici seçenekleri ve USB hata ayıklama açık; bilgisayardan telefona erişilebilir.",
                "İşiniz bitince kapatın. Düzeltme USB hata ayıklamayı da kapatır; bağlantı kesilir.",
                "settings put global development_settings_enabled 0"),
            Setting("verifier", "Uygulama doğrulama", First(sections, "verifier") == "0", CheckState.Blocked,
                "Yüklenen uygulamaların zararlı yazılım taraması (Play Koruma doğrulaması) kapatılmış.",
                "Uygulama doğrulamayı yeniden açın.",
                "settings put global package_verifier_enable 1"),
            ProxyCheck(Lines(sections, "proxy")),
            VpnCheck(Lines(sections, "vpn"), Untrusted),
            ComponentCheck("listeners", "Bildirim erişimi", First(sections, "listeners"), Untrusted, CheckState.Warn,
                "Bu uygulamalar gelen tüm bildirimleri (SMS doğrulama kodları dahil) okuyabilir.",
                "Tanımadığınız uygulamaların bildirim erişimini Ayarlar > Bildirimler > Bildirim erişimi'nden kapatın."),
            ComponentCheck("access", "Erişilebilirlik hizmeti", First(sections, "access"), Untrusted, CheckState.Blocked,
                "Bu uygulamalar ekranı okuyabilir ve sizin yerinize dokunabilir; zararlı yazılımların en sık kullandığı izin.",
                "Tanımadığınız hizmetleri Ayarlar > Erişilebilirlik'ten kapatın, ardından uygulamayı kaldırın."),
            RoleCheck("home", "Varsayılan ana ekran", Lines(sections, "home"), Untrusted),
            RoleCheck("sms", "Varsayılan SMS uygulaması", Lines(sections, "sms"), Untrusted),
            RoleCheck("dialer", "Varsayılan telefon uygulaması", Lines(sections, "dialer"), Untrusted),
            RoleCheck("browser", "Varsayılan tarayıcı", Lines(sections, "browser"), Untrusted),
            InstallCheck(Lines(sections, "install"), Untrusted),
            new DeviceCheck
            {
                Key = "apks", Title = "Depodaki APK dosyaları", Value = apks.Count == 0 ? "Yok" : $"{apks.Count} dosya",
                State = apks.Count == 0 ? CheckState.Clean : CheckState.Warn,
                Detail = string.Join("\n", apks),
                Advice = apks.Count == 0 ? "" : "Kurulum dosyaları yeniden yüklenebilir; 'APK dosyalarını sil' ile kaldırın.",
            },
        };

        // The notification dump is parsed independently of the security-state sections.
        var sites = Sites(notificationDump);
        // A site reaches ActiveSpam only when it is spam, active and its browser is not in the
        // blocked set.
        return new DeviceReport
        {
            Checks = checks,
            Sites = sites,
            ActiveSpam = sites.Where(site => site.Spam && site.Active && !blocked.Contains(site.Browser)).ToList(),
            BlockedBrowsers = blocked,
            ApkFiles = apks,
        };
    }

    /// <summary>The host of a site origin for display: "https://ads.example:443/x" gives "ads.example".</summary>
    public static string Host(string origin)
    {
        // The Uri route is taken only when the origin parses as absolute and yields a non-empty
        // host.
        if (Uri.TryCreate(origin, UriKind.Absolute, out var uri) && uri.Host.Length > 0) return uri.Host;
        // Otherwise the text after "://" is used, or the whole origin when it has no scheme, and
        // it is cut at the first '/' or ':'; for example "ads.example:443/x" gives "ads.example".
        var text = origin.Contains("://", StringComparison.Ordinal) ? origin[(origin.IndexOf("://", StringComparison.Ordinal) + 3)..] : origin;
        return text.Split('/', ':')[0];
    }

    private static DeviceCheck PatchCheck(string? patch, DateTime today)
    {
        // A missing or malformed date gives Unknown, with no Advice and no Fix.
        if (!DateTime.TryParseExact(patch, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return new DeviceCheck
            {
                Key = "patch", Title = "Güvenlik yaması", Value = "Okunamadı", State = CheckState.Unknown,
                Detail = "Telefonun güvenlik yaması tarihi okunamadı.",
            };
        // The limits are strict: 400 days gives Blocked, 120 gives Warn, and exactly 90 gives
        // Clean. A patch date after today gives a negative count, which is Clean, and Value shows
        // it as 0.
        var days = (int)(today.Date - date.Date).TotalDays;
        // Over a year without a patch leaves known holes open; over three months is behind.
        var state = days > 365 ? CheckState.Blocked : days > 90 ? CheckState.Warn : CheckState.Clean;
        return new DeviceCheck
        {
            Key = "patch", Title = "Güvenlik yaması", Value = $"{date:yyyy-MM-dd} ({Math.Max(0, days)} gün önce)", State = state,
            Detail = state == CheckState.Clean ? "" : $"Telefon {days} gündür güvenlik güncellemesi almamış; o tarihten sonra bulunan açıklar kapatılmamış.",
            Advice = state == CheckState.Clean ? "" : "Ayarlar > Yazılım güncelleme'den güncellemeleri yükleyin. Güncelleme gelmiyorsa telefon artık desteklenmiyor olabilir.",
        };
    }

    private static DeviceCheck RootCheck(Dictionary<string, List<string>> sections)
    {
        // Only lines starting with '/' count as su paths. For tool lines, the "package:" prefix (8
        // characters) is stripped and only safe package names are kept.
        var su = Lines(sections, "su").Where(line => line.StartsWith('/')).Distinct(StringComparer.Ordinal).ToList();
        var tools = Lines(sections, "magisk").Select(line => line.StartsWith("package:", StringComparison.Ordinal) ? line[8..] : line)
            .Where(PackageGuard.IsSafeName).ToList();
        var boot = First(sections, "boot");
        // Only orange, yellow or red count as unlocked; a missing boot section is not unlocked.
        var unlocked = boot is "orange" or "yellow" or "red";
        var testKeys = First(sections, "tags")?.Contains("test-keys", StringComparison.Ordinal) == true;
        // A found su binary or root tool outranks an unlocked bootloader or test keys: the former
        // gives Blocked, the latter Warn. When both of the latter hold, Value and Detail describe
        // the unlocked bootloader.
        if (su.Count > 0 || tools.Count > 0)
            return new DeviceCheck
            {
                Key = "root", Title = "Root erişimi", Value = "Var", State = CheckState.Blocked,
                Detail = string.Join("\n", su.Select(path => "su: " + path).Concat(tools.Select(tool => "Root aracı: " + tool))),
                Advice = "Root'lu telefonda uygulamalar sistem korumalarını aşabilir. Root'u kaldırmak için telefonun yazılımını yeniden yükleyin.",
            };
        if (unlocked || testKeys)
            return new DeviceCheck
            {
                Key = "root", Title = "Root erişimi", Value = unlocked ? "Önyükleyici kilidi açık" : "Test anahtarlı yazılım", State = CheckState.Warn,
                Detail = unlocked ? $"Doğrulanmış önyükleme durumu: {boot}." : "Yazılım test anahtarlarıyla imzalanmış (ro.build.tags).",
                Advice = "Telefonun yazılımı değiştirilmiş olabilir; resmi yazılımı yükleyip önyükleyiciyi kilitleyin.",
            };
        return new DeviceCheck { Key = "root", Title = "Root erişimi", Value = "Yok", State = CheckState.Clean };
    }

    /// <summary>
    /// Value reads in opposite senses. For dev, risky means the setting is on ("Açık"); for the
    /// other keys, risky means it is off ("Kapalı"). A non-risky setting gets no Detail, Advice or
    /// Fix.
    /// </summary>
    private static DeviceCheck Setting(string key, string title, bool risky, CheckState state, string detail, string advice, params string[] fix) =>
        new()
        {
            Key = key, Title = title, Value = risky ? (key == "dev" ? "Açık" : "Kapalı") : (key == "dev" ? "Kapalı" : "Açık"),
            State = risky ? state : CheckState.Clean,
            Detail = risky ? detail : "", Advice = risky ? advice : "",
            Fix = risky ? Allowed(fix) : [],
        };

    private static DeviceCheck ProxyCheck(List<string> lines)
    {
        // First the http_proxy setting, then global_http_proxy_host; ":0" is how a cleared proxy reads.
        var set = lines.Take(2).Where(value => value is not ("null" or ":0" or "")).ToList();
        // Only the first two lines are looked at. The values "null", ":0" and the empty string
        // mean no proxy; any other value makes the check Blocked and is shown comma-joined.
        return new DeviceCheck
        {
            Key = "proxy", Title = "Proxy", Value = set.Count == 0 ? "Yok" : string.Join(", ", set),
            State = set.Count == 0 ? CheckState.Clean : CheckState.Blocked,
            Detail = set.Count == 0 ? "" : "İnternet trafiği bu proxy üzerinden geçiyor; okunabilir veya reklam eklenebilir.",
            Advice = set.Count == 0 ? "" : "Tanımadığınız proxy ayarını kaldırın.",
            Fix = set.Count == 0 ? [] : Allowed("settings put global http_proxy :0", "settings delete global global_http_proxy_host", "settings delete global global_http_proxy_port"),
        };
    }

    private static DeviceCheck VpnCheck(List<string> lines, Func<string, bool> untrusted)
    {
        // The always_on_vpn_app setting, then the names in /sys/class/net (tun/ppp/ipsec mean a VPN is up).
        var app = lines.Count > 0 && PackageGuard.IsSafeName(lines[0]) ? lines[0] : null;
        // Only lines after the first are interface names, and only names starting with tun, ppp or
        // ipsec count as up.
        var up = lines.Skip(1)
            .Where(name => name.StartsWith("tun", StringComparison.Ordinal) || name.StartsWith("ppp", StringComparison.Ordinal) || name.StartsWith("ipsec", StringComparison.Ordinal))
            .ToList();
        // An always-on VPN app that is not trusted gives Warn with its fix. A trusted app falls
        // through to the plain result, which shows the app and stays Clean even when interfaces
        // are up.
        if (app != null && untrusted(app))
            return new DeviceCheck
            {
                Key = "vpn", Title = "Her zaman açık VPN", Value = app, State = CheckState.Warn,
                Detail = "Tüm internet trafiği bu uygulamanın VPN'i üzerinden geçiyor.",
                Advice = "Bu VPN'i siz kurmadıysanız kapatın ve uygulamayı kaldırın.",
                Fix = Allowed("settings delete secure always_on_vpn_app", "settings put secure always_on_vpn_lockdown 0"),
            };
        // Up interfaces raise Warn only when no always-on app was read.
        return new DeviceCheck
        {
            Key = "vpn", Title = "VPN", Value = app ?? (up.Count > 0 ? string.Join(", ", up) : "Yok"),
            State = app is null && up.Count > 0 ? CheckState.Warn : CheckState.Clean,
            Detail = app is null && up.Count > 0 ? "Bir VPN bağlantısı açık; hangi uygulamanın açtığını Ayarlar > VPN'den kontrol edin." : "",
        };
    }

    private static DeviceCheck ComponentCheck(string key, string title, string? setting, Func<string, bool> untrusted, CheckState state, string detail, string advice)
    {
        // "pkg/.Service:pkg2/.Service2", or "null" when none is enabled.
        var packages = (setting ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(component => component.Split('/')[0]).Where(PackageGuard.IsSafeName).Distinct(StringComparer.Ordinal).ToList();
        // For "com.a/.S:com.b/.T" with com.a trusted, packages is [com.a, com.b] and found is
        // [com.b]. When every package is trusted, Value reads "Güvenilir".
        var found = packages.Where(untrusted).ToList();
        return new DeviceCheck
        {
            Key = key, Title = title, Value = found.Count == 0 ? (packages.Count == 0 ? "Yok" : "Güvenilir") : string.Join(", ", found),
            State = found.Count == 0 ? CheckState.Clean : state,
            Detail = found.Count == 0 ? "" : detail, Advice = found.Count == 0 ? "" : advice,
        };
    }

    private static DeviceCheck RoleCheck(string key, string title, List<string> lines, Func<string, bool> untrusted)
    {
        // cmd role prints the holders (";"-separated on some versions); error text is not a package.
        var holders = lines.SelectMany(line => line.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Where(PackageGuard.IsSafeName).ToList();
        // Value lists all holders, trusted ones included, but the check turns Warn only when at
        // least one holder is untrusted.
        var found = holders.Where(untrusted).ToList();
        return new DeviceCheck
        {
            Key = key, Title = title, Value = holders.Count == 0 ? "Yok" : string.Join(", ", holders),
            State = found.Count == 0 ? CheckState.Clean : CheckState.Warn,
            Detail = found.Count == 0 ? "" : $"{string.Join(", ", found)} bu rolü üstlenmiş; tanımadığınız bir uygulama ise verilerinize erişebilir.",
            Advice = found.Count == 0 ? "" : "Ayarlar > Uygulamalar > Varsayılan uygulamalar'dan bildiğiniz bir uygulamayı seçin.",
        };
    }

    private static DeviceCheck InstallCheck(List<string> lines, Func<string, bool> untrusted)
    {
        // Each line is taken as a package name; unsafe names and trusted ones are dropped, and
        // duplicates are removed.
        var found = lines.Where(PackageGuard.IsSafeName).Where(untrusted).Distinct(StringComparer.Ordinal).ToList();
        return new DeviceCheck
        {
            Key = "install", Title = "Bilinmeyen uygulama yükleme izni", Value = found.Count == 0 ? "Yok" : string.Join(", ", found),
            State = found.Count == 0 ? CheckState.Clean : CheckState.Warn,
            Detail = found.Count == 0 ? "" : "Bu uygulamalar Play Store dışından başka uygulamalar yükleyebilir.",
            Advice = found.Count == 0 ? "" : "Ayarlar > Özel uygulama erişimi > Bilinmeyen uygulamaları yükle'den izni kapatın.",
        };
    }

    /// <summary>Only the fix commands the allowed list holds.</summary>
    private static IReadOnlyList<string> Allowed(params string[] commands) => commands.Where(IsAllowedFix).ToList();

    /// <summary>
    /// The web-push channels of the browsers in <c>dumpsys notification</c>: the
    /// <c>NotificationChannel{mId='web:...'}</c> lines under a browser's <c>AppSettings:</c> header.
    /// A site counts as spam when notifications it pushed are in the dump (<c>channel=&lt;id&gt;</c>).
    /// </summary>
    private static List<PushSite> Sites(string dump)
    {
        // Sites are collected in order of appearance in the dump.
        var sites = new List<PushSite>();
        string? app = null;
        var lines = dump.Replace("\r", "").Split('\n');
        // Every channel id used anywhere in the dump is gathered before the loop, so a
        // notification record counts whether it sits before or after its channel's definition.
        var pushed = lines.SelectMany(line => ChannelUse().Matches(line).Select(match => match.Groups[1].Value)).ToHashSet(StringComparer.Ordinal);
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.StartsWith("AppSettings: ", StringComparison.Ordinal))
            {
                // The browser name is the first word after "AppSettings: " (13 characters) and
                // stays in effect until the next such header.
                app = line[13..].Split(' ')[0];
                continue;
            }
            // Only channel lines under a header for a browser in Browsers are read; lines before
            // any header are skipped.
            if (app is null || !Browsers.Contains(app, StringComparer.Ordinal) || !line.StartsWith("NotificationChannel{", StringComparison.Ordinal)) continue;
            var id = Quoted(line, "mId");
            // A channel already recorded for the same browser is skipped, so the first occurrence
            // wins.
            if (id is null || !id.StartsWith("web:", StringComparison.Ordinal) || sites.Any(site => site.Browser == app && site.ChannelId == id)) continue;
            var origin = id[4..].Split(';')[0];
            var importance = Regex.Match(line, @"mImportance=(-?\d+)");
            // A channel counts as active unless its importance is exactly 0 or it is marked
            // deleted; a line without importance counts as active.
            var active = !(importance.Success && importance.Groups[1].Value == "0") && !line.Contains("mDeleted=true", StringComparison.Ordinal);
            sites.Add(new PushSite(origin, app, id, active, pushed.Contains(id), active && IsWebChannel(id)));
        }
        return sites;
    }

    private static string? Quoted(string line, string key)
    {
        // Quoted finds key=' and returns the text up to the next quote; for example mId='web:x'
        // gives "web:x". A missing key or an unterminated value gives null.
        var start = line.IndexOf(key + "='", StringComparison.Ordinal);
        if (start < 0) return null;
        start += key.Length + 2;
        var end = line.IndexOf('\'', start);
        return end < 0 ? null : line[start..end];
    }

    /// <summary>
    /// The captured id stops at whitespace, a comma or ')', which ends the channel= value in a
    /// notification record.
    /// </summary>
    [GeneratedRegex(@"channel=(web:[^\s,)]+)")]
    private static partial Regex ChannelUse();

    /// <summary>The lines of each "@name" section, trimmed, without empty ones.</summary>
    private static Dictionary<string, List<string>> Sections(string dump)
    {
        var sections = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        List<string>? current = null;
        foreach (var raw in dump.Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            // A header is a line longer than one character that starts with '@' and has no space;
            // "@apks" opens the section "apks".
            if (line.Length > 1 && line[0] == '@' && !line.Contains(' '))
            {
                // A header seen again reopens its existing list, so its new lines are appended
                // rather than replacing the old ones.
                current = sections.TryGetValue(line[1..], out var list) ? list : sections[line[1..]] = [];
                continue;
            }
            // Lines before any header, and empty lines, are discarded.
            if (current != null && line.Length > 0) current.Add(line);
        }
        return sections;
    }

    /// <summary>
    /// A missing section gives an empty list, so callers never handle null lists; First still
    /// returns null for a missing or empty section.
    /// </summary>
    private static List<string> Lines(Dictionary<string, List<string>> sections, string name) =>
        sections.TryGetValue(name, out var lines) ? lines : [];

    private static string? First(Dictionary<string, List<string>> sections, string name) =>
        Lines(sections, name).FirstOrDefault();
}
