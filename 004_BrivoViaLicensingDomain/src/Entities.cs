/*
 * Declares the plain records of the licensing domain: users optionally tied to a shop, shops
 * holding licenses on plans, devices under a license, payments, license events, audit entries, app
 * versions, device challenges and license emails. Related records point to each other by an id
 * plus a navigation property. The classes carry no behaviour; they only hold values and their
 * defaults.
 */
namespace BrivoVia.Licensing.Domain;

public enum UserRole { Customer = 1, Admin = 2 }

public sealed class User
{
    public Guid Id { get; set; }
    public string Email { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public UserRole Role { get; set; }
    /// <summary>
    /// Nullable, so a user can exist without any shop; the Shop navigation is nullable to match.
    /// </summary>
    public Guid? ShopId { get; set; }
    public Shop? Shop { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Each new instance gets a fresh random stamp, formatted as 32 hex digits by "N".
    /// </summary>
    public string SecurityStamp { get; set; } = Guid.NewGuid().ToString("N");
    public string? TotpSecretProtected { get; set; }
    public long LastTotpStep { get; set; }
    public int FailedLogins { get; set; }
    public DateTimeOffset? LockedUntil { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class Shop
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string ContactName { get; set; } = "";
    public string? Email { get; set; }
    public string Phone { get; set; } = "";
    public string? Notes { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class Plan
{
    public Guid Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public int DurationDays { get; set; }
    public int DeviceLimit { get; set; } = 1;
    /// <summary>
    /// Nullable, so a plan may have no list price; the amount is a whole-number long, not a
    /// decimal.
    /// </summary>
    public long? ListPriceKurus { get; set; }
    public bool IsActive { get; set; } = true;
}

public enum LicenseStatus { Active = 1, Suspended = 2, Revoked = 3 }

public sealed class License
{
    public Guid Id { get; set; }
    public Guid ShopId { get; set; }
    /// <summary>
    /// null! only silences the nullable warning; the property stays null on a new instance until it
    /// is assigned or loaded.
    /// </summary>
    public Shop Shop { get; set; } = null!;
    public Guid PlanId { get; set; }
    public Plan Plan { get; set; } = null!;
    public string CodeHash { get; set; } = "";
    public string CodeHint { get; set; } = "";
    public byte[] EncryptedCode { get; set; } = null!;
    public LicenseStatus Status { get; set; }
    public DateTimeOffset StartsAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    /// <summary>
    /// Kept apart from Plan.DeviceLimit so that each license holds its own limit; with no
    /// initializer it starts at 0, while Plan's starts at 1.
    /// </summary>
    public int DeviceLimit { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class Device
{
    public Guid Id { get; set; }
    public Guid LicenseId { get; set; }
    public License License { get; set; } = null!;
    /// <summary>
    /// The empty default fails DeviceProof.IsValidPublicKey, since that method requires the length
    /// to equal the Ed25519 public key size.
    /// </summary>
    public byte[] PublicKey { get; set; } = Array.Empty<byte>();
    public string Name { get; set; } = "";
    public string? AppVersion { get; set; }
    public string? LastIp { get; set; }
    public DeviceStatus Status { get; set; }
    public DateTimeOffset ActivatedAt { get; set; }
    public DateTimeOffset? LastValidatedAt { get; set; }
    public DateTimeOffset? RemovedAt { get; set; }
}

public sealed class Payment
{
    public Guid Id { get; set; }
    public Guid ShopId { get; set; }
    public Shop Shop { get; set; } = null!;
    public Guid PlanId { get; set; }
    public Plan Plan { get; set; } = null!;
    /// <summary>
    /// Unlike Plan.ListPriceKurus, this is not nullable, so every payment carries an amount.
    /// </summary>
    public long AmountKurus { get; set; }
    public string Reference { get; set; } = "";
    public PaymentStatus Status { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// CreatedBy is always set, while DecidedAt, DecidedBy and DecisionNote stay null until a
    /// decision is written.
    /// </summary>
    public Guid CreatedBy { get; set; }
    public DateTimeOffset? DecidedAt { get; set; }
    public Guid? DecidedBy { get; set; }
    public string? DecisionNote { get; set; }
}

public sealed class LicenseEvent
{
    /// <summary>
    /// Log rows use a long Id, whereas the other entities use Guid ids.
    /// </summary>
    public long Id { get; set; }
    public Guid LicenseId { get; set; }
    public string Type { get; set; } = "";
    public string Actor { get; set; } = "";
    /// <summary>
    /// Both expiry values are nullable, so an event that does not change expiry can leave them
    /// empty.
    /// </summary>
    public DateTimeOffset? OldExpiresAt { get; set; }
    public DateTimeOffset? NewExpiresAt { get; set; }
    public Guid? PaymentId { get; set; }
    public string? Reason { get; set; }
    public DateTimeOffset At { get; set; }
}

public sealed class AuditLog
{
    public long Id { get; set; }
    public Guid? ActorUserId { get; set; }
    public string Action { get; set; } = "";
    public string Target { get; set; } = "";
    public string? Reason { get; set; }
    public string? Detail { get; set; }
    public string? Ip { get; set; }
    public DateTimeOffset At { get; set; }
}

public sealed class AppVersion
{
    public Guid Id { get; set; }
    public string Version { get; set; } = "";
    public string? Notes { get; set; }
    public DateTimeOffset PublishedAt { get; set; }
}

public sealed class DeviceChallenge
{
    public Guid Id { get; set; }
    public byte[] Nonce { get; set; } = Array.Empty<byte>();
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset? UsedAt { get; set; }
}

public sealed class LicenseEmail
{
    public Guid Id { get; set; }
    public Guid LicenseId { get; set; }
    public License License { get; set; } = null!;
    public LicenseEmailType Type { get; set; }
    public string ToEmail { get; set; } = "";
    public LicenseEmailStatus Status { get; set; }
    /// <summary>
    /// Error and SentAt are nullable and remain empty until a send attempt writes one of them.
    /// </summary>
    public string? Error { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? SentAt { get; set; }
}
