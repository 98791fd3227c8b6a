/*
 * Signs and checks Ed25519 proofs that a device holds a key for a given challenge. Message builds
 * the exact bytes both sides use, Sign produces the proof from a private key, and Verify checks it
 * against a raw public key, so the signer and the verifier must supply the same id and nonce.
 */
using System.Text;
using NSec.Cryptography;

namespace BrivoVia.Licensing.Domain;

public static class DeviceProof
{
    public const string Context = "brivovia-device-v1\n";
    public static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(2);
    private static readonly SignatureAlgorithm Algorithm = SignatureAlgorithm.Ed25519;

    /// <summary>
    /// The id is written as 32 hex digits with no dashes and the nonce as Base64, each after the
    /// context line; any change to this layout stops older signatures from verifying.
    /// </summary>
    public static byte[] Message(Guid challengeId, byte[] nonce) =>
        Encoding.UTF8.GetBytes(Context + challengeId.ToString("N") + "\n" + Convert.ToBase64String(nonce));

    public static bool IsValidPublicKey(byte[] publicKey) =>
        publicKey.Length == Algorithm.PublicKeySize
        && PublicKey.TryImport(Algorithm, publicKey, KeyBlobFormat.RawPublicKey, out _);

    public static bool Verify(byte[] publicKey, Guid challengeId, byte[] nonce, byte[] signature)
    {
        // A key blob that cannot be imported yields false rather than an exception.
        if (!PublicKey.TryImport(Algorithm, publicKey, KeyBlobFormat.RawPublicKey, out var key) || key is null)
        {
            return false;
        }

        return Algorithm.Verify(key, Message(challengeId, nonce), signature);
    }

    public static byte[] Sign(Key deviceKey, Guid challengeId, byte[] nonce) =>
        Algorithm.Sign(deviceKey, Message(challengeId, nonce));
}
