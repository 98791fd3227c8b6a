/*
 * Creates, imports and fingerprints Ed25519 keys through NSec. A generated private key leaves as
 * raw bytes and imports back as a non-exportable Key. Public keys are identified by their SHA-256
 * digest in lowercase hex, cut to 16 characters for KeyIdOf and kept whole for DeviceKeyIdOf.
 */
using System.Security.Cryptography;
using NSec.Cryptography;

namespace BrivoVia.Licensing.Domain;

/// <summary>Ed25519 imza anahtarı işçiliği.</summary>
public static class SigningKeys
{
    private static readonly SignatureAlgorithm Algorithm = SignatureAlgorithm.Ed25519;

    public static byte[] GeneratePrivateKey()
    {
        // Plaintext export is allowed only on this temporary key, which is disposed once its raw
        // bytes are returned.
        using var key = Key.Create(Algorithm, new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });
        return key.Export(KeyBlobFormat.RawPrivateKey);
    }

    public static Key ImportPrivateKey(byte[] raw) =>
        Key.Import(Algorithm, raw, KeyBlobFormat.RawPrivateKey, new KeyCreationParameters { ExportPolicy = KeyExportPolicies.None });

    public static byte[] PublicKeyOf(Key key) => key.PublicKey.Export(KeyBlobFormat.RawPublicKey);

    /// <summary>Açık anahtar parmak izi: SHA256(pub) ilk 16 hex karakter.</summary>
    public static string KeyIdOf(byte[] publicKey) => Hex.Lower(SHA256.HashData(publicKey)).AsSpan(0, 16).ToString();

    public static string DeviceKeyIdOf(byte[] devicePublicKey) => Hex.Lower(SHA256.HashData(devicePublicKey));
}
