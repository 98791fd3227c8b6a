namespace PelbeRix.Core.Detection;

/// <summary>How well behaviour (usage events, pop-up attribution) can be measured on an Android version.</summary>
public enum Capability { Unknown, Unsupported, Limited, Supported }

public sealed class AndroidSupportInfo
{
    public int Sdk { get; init; }
    /// <summary>The Android release ("14"), or "?" for an unknown API level.</summary>
    public string Release { get; init; } = "?";
    /// <summary>Usage events name the task root (API 29+), so a pop-up can be attributed to the app it opened over.</summary>
    public bool HasTaskRoot { get; init; }
    public Capability Behavior { get; init; }
    public string CapabilityLabel { get; init; } = "";
    public string TestLabel { get; init; } = "";
}

public static class AndroidSupport
{
    /// <summary>The releases this scanner's behaviour rules were checked on.</summary>
    private const int TestedFrom = 29, TestedTo = 35;

    private static readonly Dictionary<int, string> Releases = new()
    {
        [21] = "5.0", [22] = "5.1", [23] = "6", [24] = "7.0", [25] = "7.1", [26] = "8.0", [27] = "8.1",
        [28] = "9", [29] = "10", [30] = "11", [31] = "12", [32] = "12L", [33] = "13", [34] = "14",
        [35] = "15", [36] = "16",
    };

    /// <summary>The API level in <c>ro.build.version.sdk</c>; 0 when absent or not a number.</summary>
    public static int ParseSdk(string? sdk) => int.TryParse(sdk?.Trim(), out var value) && value > 0 ? value : 0;

    public static AndroidSupportInfo For(int sdk)
    {
        // Usage events exist from API 21; the task root arrived with API 29.
        var behavior = sdk <= 0 ? Capability.Unknown : sdk < 21 ? Capability.Unsupported : sdk < 29 ? Capability.Limited : Capability.Supported;
        return new AndroidSupportInfo
        {
            Sdk = sdk,
            Release = Releases.TryGetValue(sdk, out var release) ? release : sdk > 36 ? sdk.ToString() : "?",
            HasTaskRoot = sdk >= 29,
            Behavior = behavior,
            CapabilityLabel = behavior switch
            {
                Capability.Supported => "Tam",
                Capability.Limited => "Sınırlı (açılır pencere kaynağı ayrılamaz)",
                Capability.Unsupported => "Desteklenmiyor",
                _ => "Bilinmiyor (sürüm okunamadı)",
            },
            TestLabel = sdk is >= TestedFrom and <= TestedTo ? "Test edilmiş sürüm" : "Test edilmemiş sürüm",
        };
    }

    /// <summary>An OEM caveat about usage history on this maker's phones, or "" when none applies.</summary>
    public static string VendorNote(string? manufacturer, string? brand)
    {
        var maker = $"{manufacturer} {brand}".ToLowerInvariant();
        if (maker.Contains("xiaomi") || maker.Contains("redmi") || maker.Contains("poco"))
            return "Xiaomi/MIUI: pil tasarrufu arka plan uygulamalarını kısıtlar; kullanım geçmişi eksik olabilir.";
        if (maker.Contains("huawei") || maker.Contains("honor"))
            return "Huawei/Honor: uygulama başlatma yöneticisi olayları kısaltabilir; kullanım geçmişi eksik olabilir.";
        if (maker.Contains("oppo") || maker.Contains("realme") || maker.Contains("oneplus") || maker.Contains("vivo"))
            return "ColorOS/Funtouch: arka plan kısıtlamaları nedeniyle kullanım geçmişi eksik olabilir.";
        if (maker.Contains("samsung"))
            return "Samsung: uyuyan uygulamalar kullanım geçmişinde görünmeyebilir.";
        return "";
    }
}
