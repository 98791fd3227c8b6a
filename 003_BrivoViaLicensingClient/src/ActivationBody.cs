using BrivoVia.Licensing.Domain;
using System.Text.Json.Serialization;

namespace BrivoVia.Licensing.Client;

/// <summary>
/// Aktivasyon isteginin JSON govdesi (api/licenses/activate). Alan adlari sunucunun
/// bekledigi adlarla birebir uyusmalidir.
/// </summary>
public sealed record ActivationBody(
    [property: JsonPropertyName("licenseCode")] string LicenseCode,
    [property: JsonPropertyName("publicKey")] string PublicKey,
    [property: JsonPropertyName("deviceName")] string DeviceName,
    [property: JsonPropertyName("appVersion")] string AppVersion,
    [property: JsonPropertyName("challengeId")] Guid ChallengeId,
    [property: JsonPropertyName("signature")] string Signature);
