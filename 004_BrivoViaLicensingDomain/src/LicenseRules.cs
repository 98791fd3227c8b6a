/*
 * Works out a license's effective state from its stored status and expiry, and enforces the rules
 * for use, device activation, extension and offline document lifetime by throwing
 * LicenseRuleException with a short code. Evaluate decides the state: EnsureUsable turns each
 * state other than Active into an exception, and EnsureCanActivateDevice adds a device count check
 * on top of it. Labels, remaining days and new licenses are derived from the same expiry dates and
 * plan durations.
 */
namespace BrivoVia.Licensing.Domain;

public sealed class LicenseRuleException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

public enum EffectiveLicenseState { None, Active, Expired, Suspended, Revoked }

public static class LicenseRules
{
    public const int LifetimeDays = 36_500; // "ömür boyu" süre eşiği

    /// <summary>
    /// Suspended and Revoked are checked before the date, so a suspended license past its expiry
    /// still reports Suspended, and an expiry equal to now already counts as Expired.
    /// </summary>
    public static EffectiveLicenseState Evaluate(License? license, DateTimeOffset now)
    {
        if (license is null) return EffectiveLicenseState.None;
        if (license.Status == LicenseStatus.Suspended) return EffectiveLicenseState.Suspended;
        if (license.Status == LicenseStatus.Revoked) return EffectiveLicenseState.Revoked;
        return license.ExpiresAt <= now ? EffectiveLicenseState.Expired : EffectiveLicenseState.Active;
    }

    /// <summary>
    /// Lifetime is judged by the expiry year alone, separately from LifetimeDays, so any expiry in
    /// 2100 or later shows as lifetime.
    /// </summary>
    public static bool IsLifetime(DateTimeOffset expiresAt) => expiresAt.Year >= 2100;
    public static string ExpiryLabel(DateTimeOffset expiresAt) => IsLifetime(expiresAt) ? "Ömür boyu" : expiresAt.ToString("dd.MM.yyyy");
    public static string DurationLabel(int durationDays) => durationDays >= LifetimeDays ? "Ömür boyu" : durationDays switch { 90 => "3 Ay", 365 => "1 Yıl", _ => $"{durationDays} gün" };

    /// <summary>Kalan gün (yukarı yuvarlanır; süresi dolmuşsa 0).</summary>
    public static int DaysLeft(License license, DateTimeOffset now) => license.ExpiresAt <= now ? 0 : (int)Math.Ceiling((license.ExpiresAt - now).TotalDays);

    /// <summary>Uzatma: süre dolmamışsa bitiş tarihinden, dolmuşsa şu andan itibaren gün eklenir.</summary>
    public static DateTimeOffset ExtendedExpiry(License license, int days, DateTimeOffset now)
    {
        if (days <= 0) throw new LicenseRuleException("invalid_days", "Gün sayısı pozitif olmalı.");
        if (license.Status != LicenseStatus.Active) throw new LicenseRuleException("license_not_active", "Askıya alınmış veya iptal edilmiş lisans uzatılamaz.");
        // For example, a license expiring in 5 days and extended by 30 ends 35 days from now,
        // while one that expired 10 days ago and is extended by 30 ends 30 days from now.
        var baseDate = license.ExpiresAt > now ? license.ExpiresAt : now;
        return baseDate.AddDays(days);
    }

    public static License NewLicense(Guid shopId, Plan plan, string codeHash, string codeHint, DateTimeOffset now) => new()
    {
        Id = Guid.NewGuid(), ShopId = shopId, PlanId = plan.Id,
        CodeHash = codeHash, CodeHint = codeHint, Status = LicenseStatus.Active,
        StartsAt = now, ExpiresAt = now.AddDays(plan.DurationDays), DeviceLimit = plan.DeviceLimit,
        CreatedAt = now,
    };

    public static void EnsureCanActivateDevice(License license, int activeDevices, DateTimeOffset now)
    {
        EnsureUsable(license, now);
        // With a limit of 2 and 2 active devices this throws, and a limit of zero or less rejects
        // every activation.
        if (activeDevices >= license.DeviceLimit)
            throw new LicenseRuleException("device_limit", "Bu lisansın bilgisayar sınırı dolu. Eski bilgisayarın kaldırılması gerekiyor.");
    }

    public static void EnsureUsable(License license, DateTimeOffset now)
    {
        switch (Evaluate(license, now))
        {
            case EffectiveLicenseState.Active: break;
            case EffectiveLicenseState.Expired: throw new LicenseRuleException("license_expired", "Lisans süresi dolmuş.");
            case EffectiveLicenseState.Suspended: throw new LicenseRuleException("license_suspended", "Lisans askıya alınmış.");
            case EffectiveLicenseState.Revoked: throw new LicenseRuleException("license_revoked", "Lisans iptal edilmiş.");
            default: throw new LicenseRuleException("license_not_found", "Lisans bulunamadı.");
        }
    }

    public static readonly TimeSpan OfflineTolerance = TimeSpan.FromHours(72);

    /// <summary>Doküman geçerlilik süresi: iat + OfflineTolerance, lisans bitişiyle sınırlı.</summary>
    public static DateTimeOffset DocumentExpiry(License license, DateTimeOffset issuedAt)
    {
        var windowEnd = issuedAt + OfflineTolerance;
        // A document issued with 24 hours of license left ends at the license expiry rather than
        // 72 hours after issue.
        return license.ExpiresAt < windowEnd ? license.ExpiresAt : windowEnd;
    }
}
