namespace PelbeRix.Core.Licensing;

/// <summary>The states of the licence window.</summary>
public enum ActivationState
{
    NeedsActivation,
    Entering,
    Activating,
    Activated,
    Rejected,
    Expired,
    Revoked,
    DeviceLimitReached,
    RateLimited,
    ServerUnreachable,
    ConfigMissing,
    Failed,
}

/// <summary>What the licence window shows: state, title, message, tone (ok/info/warn/bad) and the technical code.</summary>
public sealed record ActivationView(ActivationState State, string Title, string Message, string Tone, string Code, bool IsSuccess = false);

/// <summary>One tile of the success summary.</summary>
public sealed class SummaryItem(string label, string value)
{
    public string Label { get; } = label;
    public string Value { get; } = value;
}

/// <summary>Maps licence verdict codes of the client, the server and the licence rules to the window's views.</summary>
public static class ActivationStatus
{
    public static ActivationView Entering() =>
        new(ActivationState.Entering, "Lisans kodu", "Kodu girdikten sonra Etkinleştir'e basın.", "info", "");

    public static ActivationView Activating() =>
        new(ActivationState.Activating, "Etkinleştiriliyor", "Lisans sunucusuyla doğrulanıyor…", "info", "");

    /// <summary>An empty code is answered without a server call.</summary>
    public static ActivationView EmptyCode() =>
        new(ActivationState.NeedsActivation, "Lisans kodu boş", "Etkinleştirmek için size verilen lisans kodunu yazın veya yapıştırın.", "warn", "");

    public static ActivationView ConfigMissing() =>
        new(ActivationState.ConfigMissing, "Lisans sunucusu yapılandırılmamış",
            "Bu kurulumda lisans sunucusu adresi tanımlı değil; lisans doğrulanamaz. Kurulumu yapan teknik destekle iletişime geçin.",
            "bad", "config_missing");

    /// <summary>
    /// The view for a licence verdict. The verdict's own message is shown when it has one (the
    /// client and server word it in Turkish); otherwise the state's default text. An unknown code
    /// shows as a failure with the code in the technical details.
    /// </summary>
    public static ActivationView FromVerdict(bool allowed, string code, string? message)
    {
        code ??= "";
        if (allowed)
            return new(ActivationState.Activated, "Lisans etkin", Text(message, "Lisans doğrulandı; program açılıyor."), "ok", code, IsSuccess: true);
        var (state, title, fallback, tone) = code switch
        {
            "not_activated" => (ActivationState.NeedsActivation, "Lisans etkinleştirilmemiş",
                "Bu bilgisayar için lisans etkinleştirilmemiş. Lisans kodunuzu girip Etkinleştir'e basın.", "info"),
            "license_not_found" or "rejected" => (ActivationState.Rejected, "Lisans kodu kabul edilmedi",
                "Girilen kod geçerli bir lisansa ait değil. Kodu kontrol edip yeniden deneyin.", "bad"),
            "wrong_device" => (ActivationState.Rejected, "Lisans bu bilgisayara ait değil",
                "Lisans belgesi başka bir bilgisayar için verilmiş. Kodu bu bilgisayarda yeniden etkinleştirin.", "bad"),
            "license_expired" => (ActivationState.Expired, "Lisans süresi doldu",
                "Lisans süresi doldu. Yenilemek için bizimle iletişime geçin.", "bad"),
            "offline_expired" => (ActivationState.Expired, "Lisans uzun süredir doğrulanamadı",
                "Lisans 72 saattir doğrulanamadı. İnternete bağlanıp Tekrar doğrula'ya basın.", "warn"),
            "license_revoked" => (ActivationState.Revoked, "Lisans iptal edildi",
                "Bu lisans iptal edilmiş. Ayrıntı için bizimle iletişime geçin.", "bad"),
            "license_suspended" => (ActivationState.Revoked, "Lisans askıya alındı",
                "Bu lisans askıya alınmış. Ayrıntı için bizimle iletişime geçin.", "bad"),
            "license_not_active" => (ActivationState.Revoked, "Lisans etkin değil",
                "Bu lisans şu an etkin değil. Ayrıntı için bizimle iletişime geçin.", "bad"),
            "device_removed" or "device_not_found" => (ActivationState.Revoked, "Bilgisayar lisanstan çıkarılmış",
                "Bu bilgisayar lisansa kayıtlı değil. Lisans kodunuzla yeniden etkinleştirin.", "bad"),
            "device_limit" => (ActivationState.DeviceLimitReached, "Bilgisayar sınırı dolu",
                "Bu lisansın bilgisayar sınırı dolu. Eski bilgisayarın lisanstan çıkarılması gerekiyor.", "warn"),
            "rate_limited" => (ActivationState.RateLimited, "Çok fazla deneme",
                "Kısa sürede çok fazla deneme yapıldı. Birkaç dakika bekleyip yeniden deneyin.", "warn"),
            "server_unreachable" => (ActivationState.ServerUnreachable, "Lisans sunucusuna ulaşılamadı",
                "İnternet bağlantınızı kontrol edip Tekrar doğrula'ya basın.", "warn"),
            "needs_online" => (ActivationState.ServerUnreachable, "İnternet bağlantısı gerekli",
                "Lisansı doğrulamak için internete bağlanıp Tekrar doğrula'ya basın.", "warn"),
            "config_missing" => (ActivationState.ConfigMissing, "Lisans sunucusu yapılandırılmamış",
                "Bu kurulumda lisans sunucusu adresi tanımlı değil; lisans doğrulanamaz.", "bad"),
            "clock_rollback" => (ActivationState.Failed, "Bilgisayar saati hatalı",
                "Bilgisayar saati geri alınmış görünüyor. Saati düzeltip internete bağlanın.", "bad"),
            "state_tampered" => (ActivationState.Failed, "Lisans kaydı okunamadı",
                "Lisans kaydı değiştirilmiş veya başka bilgisayardan kopyalanmış. Lisansı yeniden etkinleştirin.", "bad"),
            "invalid_document" or "stale_document" or "challenge_mismatch" => (ActivationState.Failed, "Lisans belgesi doğrulanamadı",
                "Sunucudan gelen lisans belgesi kabul edilmedi. İnternete bağlanıp yeniden deneyin.", "bad"),
            _ => (ActivationState.Failed, "Lisans doğrulanamadı",
                "Lisans doğrulanamadı. Sorun sürerse hata kodunu bize iletin.", "bad"),
        };
        return new(state, title, Text(message, fallback), tone, code);
    }

    /// <summary>The success tiles: plan, expiry with the days left (or lifetime), and the computer limit.</summary>
    public static IReadOnlyList<SummaryItem> SummaryItems(string? plan, DateTimeOffset? licenseExpiresAt, int? deviceLimit, DateTimeOffset now)
    {
        var items = new List<SummaryItem>();
        if (!string.IsNullOrWhiteSpace(plan)) items.Add(new SummaryItem("Plan", plan.Trim()));
        if (licenseExpiresAt is { } expires)
        {
            // Lifetime licences expire in year 2100 or later, as the licence rules count them.
            var days = expires <= now ? 0 : (int)Math.Ceiling((expires - now).TotalDays);
            items.Add(new SummaryItem("Geçerlilik", expires.Year >= 2100
                ? "Ömür boyu"
                : $"{expires.ToLocalTime():dd.MM.yyyy} · {days} gün kaldı"));
        }
        if (deviceLimit is > 0) items.Add(new SummaryItem("Bilgisayar sınırı", $"{deviceLimit} bilgisayar"));
        return items;
    }

    private static string Text(string? message, string fallback) => string.IsNullOrWhiteSpace(message) ? fallback : message.Trim();
}
