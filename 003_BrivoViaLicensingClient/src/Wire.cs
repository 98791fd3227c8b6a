using System.Text.Json.Serialization;
using BrivoVia.Licensing.Domain;

namespace BrivoVia.Licensing.Client;

/// <summary>Challenge response: the challenge id and its nonce.</summary>
public sealed record ChallengeReply(
    [property: JsonPropertyName("challengeId")] Guid ChallengeId,
    [property: JsonPropertyName("nonce")] string Nonce);

/// <summary>Validate and activate response: the signed document plus the device id it binds.</summary>
public sealed record DocumentReply(
    [property: JsonPropertyName("deviceId")] Guid DeviceId,
    [property: JsonPropertyName("document")] SignedLicenseDocument Document);
