namespace BrivoVia.Licensing.Client;

/// <summary>Configuration for <see cref="LicenseClient"/>.</summary>
public sealed class LicenseClientOptions
{
    /// <summary>Ed25519 public key pinned to every host build. Server documents signed with any other key are rejected.</summary>
    public required byte[] ServerPublicKey { get; init; }

    /// <summary>Application version reported to the server.</summary>
    public required string AppVersion { get; init; }

    /// <summary>Display name reported for this device.</summary>
    public string DeviceName { get; init; } = Environment.MachineName;

    /// <summary>How far the clock may lag behind already observed time before it is treated as rolled back.</summary>
    public TimeSpan ClockTolerance { get; init; } = TimeSpan.FromMinutes(10);
}
