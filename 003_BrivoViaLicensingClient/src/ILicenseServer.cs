using BrivoVia.Licensing.Domain;

namespace BrivoVia.Licensing.Client;

/// <summary>The host's only path to the license server.</summary>
public interface ILicenseServer
{
    /// <summary>Request a fresh challenge nonce.</summary>
    Task<ServerReply<ChallengeReply>> ChallengeAsync(CancellationToken ct);

    /// <summary>Activate or relicense against the device's public key.</summary>
    Task<ServerReply<DocumentReply>> ActivateAsync(ActivationBody body, CancellationToken ct);

    /// <summary>Periodic proof-of-possession validation for an already bound device.</summary>
    Task<ServerReply<DocumentReply>> ValidateAsync(ValidationBody body, CancellationToken ct);
}

/// <summary>Outcome of a single server call.</summary>
public enum ReplyKind
{
    Ok,
    Rejected,
    /// <summary>
    /// Transport failure, distinct from Rejected; RefreshAsync treats it as transient and keeps the
    /// local verdict.
    /// </summary>
    Unreachable,
}

/// <summary>Typed server reply. <see cref="Code"/> and <see cref="Message"/> describe a rejection or failure.</summary>
public sealed record ServerReply<T>(ReplyKind Kind, T? Value, string? Code, string? Message);
