using BrivoVia.Licensing.Domain;
using System.Text.Json.Serialization;

namespace BrivoVia.Licensing.Client;

/// <summary>
/// Dogrulama isteginin JSON govdesi (api/licenses/validate).
/// </summary>
public sealed record ValidationBody(
    [property: JsonPropertyName("deviceId")] Guid DeviceId,
    [property: JsonPropertyName("challengeId")] Guid ChallengeId,
    [property: JsonPropertyName("signature")] string Signature,
    [property: JsonPropertyName("appVersion")] string AppVersion);
