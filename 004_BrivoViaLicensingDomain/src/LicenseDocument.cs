/*
 * Signs and checks license documents. Sign serialises the payload to JSON, signs the context line
 * plus that exact text with Ed25519, and returns the text, a Base64 signature and the key id.
 * Verify reverses these steps in order: it checks the signature over the stored text, then
 * deserialises it, then checks the version, the features and the key id. Any failure makes Verify
 * return null rather than throw. Because the signature covers the JSON text and not the parsed
 * object, the payload string must be kept byte for byte.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NSec.Cryptography;

namespace BrivoVia.Licensing.Domain;

public static class LicenseFeatures
{
    public const string Scan = "scan";
    public const string Remove = "remove";
    public const string DeviceFix = "device_fix";
    public static readonly string[] All = [Scan, Remove, DeviceFix];
}

/// <summary>
/// The JsonPropertyName attributes fix the snake_case names in the signed JSON, so renaming a C#
/// property leaves the text unchanged, while editing an attribute changes it.
/// </summary>
public sealed record LicenseDocumentPayload(
    [property: JsonPropertyName("document_version")] int DocumentVersion,
    [property: JsonPropertyName("key_id")] string KeyId,
    [property: JsonPropertyName("license_id")] Guid LicenseId,
    [property: JsonPropertyName("shop_id")] Guid ShopId,
    [property: JsonPropertyName("device_id")] Guid DeviceId,
    [property: JsonPropertyName("device_key_id")] string DeviceKeyId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("features")] string[] Features,
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("device_limit")] int DeviceLimit,
    [property: JsonPropertyName("issued_at")] DateTimeOffset IssuedAt,
    [property: JsonPropertyName("server_time")] DateTimeOffset ServerTime,
    [property: JsonPropertyName("license_expires_at")] DateTimeOffset LicenseExpiresAt,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("challenge_id")] Guid ChallengeId);

public sealed record SignedLicenseDocument(
    [property: JsonPropertyName("payload")] string Payload,
    [property: JsonPropertyName("signature")] string Signature,
    [property: JsonPropertyName("key_id")] string KeyId);

public static class LicenseDocument
{
    public const int Version = 2;
    public const string Context = "brivovia-license-v2\n";
    public const string ActiveStatus = "active";
    private static readonly SignatureAlgorithm Algorithm = SignatureAlgorithm.Ed25519;

    public static SignedLicenseDocument Sign(LicenseDocumentPayload payload, Key signingKey)
    {
        var json = JsonSerializer.Serialize(payload);
        var signature = Algorithm.Sign(signingKey, Message(json));
        return new SignedLicenseDocument(json, Convert.ToBase64String(signature), payload.KeyId);
    }

    public static LicenseDocumentPayload? Verify(SignedLicenseDocument document, byte[] publicKey)
    {
        // The null-conditional also covers a null document.
        if (document?.Payload is null || document.Signature is null)
        {
            return null;
        }

        if (!PublicKey.TryImport(Algorithm, publicKey, KeyBlobFormat.RawPublicKey, out var key) || key is null)
        {
            return null;
        }

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(document.Signature);
        }
        catch (FormatException)
        {
            return null;
        }

        // The signature is checked before any JSON parsing, so only signed text reaches the
        // deserialiser.
        if (!Algorithm.Verify(key, Message(document.Payload), signature))
        {
            return null;
        }

        LicenseDocumentPayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LicenseDocumentPayload>(document.Payload);
        }
        catch (JsonException)
        {
            return null;
        }

        // Only version 2 is accepted, and a payload without a features array is rejected.
        if (payload is null || payload.DocumentVersion != Version || payload.Features is null)
        {
            return null;
        }

        // Both the payload's key id and the envelope's key id must equal the fingerprint of the
        // key that verified the signature. A document that names a different key fails even when
        // its signature is valid.
        var fingerprint = SigningKeys.KeyIdOf(publicKey);
        return payload.KeyId == fingerprint && document.KeyId == fingerprint ? payload : null;
    }

    /// <summary>
    /// This prefix differs from DeviceProof.Context, so bytes signed as a device proof can never
    /// also verify as a license document.
    /// </summary>
    private static byte[] Message(string json) => Encoding.UTF8.GetBytes(Context + json);
}
