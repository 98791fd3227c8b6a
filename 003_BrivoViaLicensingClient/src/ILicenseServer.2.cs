namespace BrivoVia.Licensing.Client;

/// <summary>Giao tiếp với server cấp phép: lấy challenge, kích hoạt và xác thực giấy phép.</summary>
public interface ILicenseServer
{
    /// <summary>
    /// Each reply is wrapped in ServerReply so callers can tell a rejection apart from an
    /// unreachable server.
    /// </summary>
    Task<ServerReply<ChallengeReply>> ChallengeAsync(CancellationToken ct);
    Task<ServerReply<DocumentReply>> ActivateAsync(ActivationBody body, CancellationToken ct);
    Task<ServerReply<DocumentReply>> ValidateAsync(ValidationBody body, CancellationToken ct);
}
