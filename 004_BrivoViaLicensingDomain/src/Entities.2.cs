namespace BrivoVia.Licensing.Domain;

public enum UserRole { Customer = 1, Admin = 2 }

/// <summary>
/// Plan values are copied onto each license at creation, so later edits to a plan leave existing
/// licenses unchanged.
/// </summary>
public sealed class Plan
{
    public Guid Id { get; set; }
    public int DurationDays { get; set; }
    public int DeviceLimit { get; set; } = 1;
}

public enum LicenseStatus { Active = 1, Suspended = 2, Revoked = 3 }

public sealed class License
{
    public Guid Id { get; set; }
    public Guid ShopId { get; set; }
    public Guid PlanId { get; set; }
    public string CodeHash { get; set; } = "";
    public string CodeHint { get; set; } = "";
    public LicenseStatus Status { get; set; }
    public DateTimeOffset StartsAt { get; set; }
    /// <summary>
    /// Exclusive end: a license counts as expired from this instant on, not after it.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; }
    public int DeviceLimit { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
