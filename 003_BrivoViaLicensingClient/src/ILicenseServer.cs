using BrivoVia.Licensing.Domain;

namespace BrivoVia.Licensing.Client;

/// <summary>The host's only path to the license server.</summary>
/// <remarks>
/// Each reply is wrapped in ServerReply so callers can tell a rejection apart from an
/// unreachable server.
/// </remarks>
public interface ILicenseServer
{
    /// <summary>Request a fresh challenge nonce.</summary>
    Task<ServerReply<ChallengeReply>> ChallengeAsync(CancellationToken ct);

    /// <summary>Activate or relicense against the device's public key.</summary>
    Task<ServerReply<DocumentReply>> ActivateAsync(ActivationBody body, CancellationToken ct);

    /// <summary>Periodic proof-of-possession validation for an already bound device.</summary>
    Task<ServerReply<DocumentReply>> ValidateAsync(ValidationBody body, CancellationToken ct);
}
