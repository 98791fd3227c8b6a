/*
 * Test doubles for the licence client: an in-memory state store that records saves in order, a
 * server whose replies come from replaceable delegates, a wall clock fixed to one time, and
 * helpers that build keys, device identities, clients and document payloads. FakeServer keeps each
 * nonce it hands out from ChallengeAsync, and Proves checks a device signature against it. A proof
 * can therefore only be checked after the client has asked this server for that challenge.
 */
using System.Security.Cryptography;
using BrivoVia.Licensing.Client;
using BrivoVia.Licensing.Domain;
using NSec.Cryptography;

namespace Security.Tests.Licensing;

/// <summary>The client's state store, kept in memory; Log records saves in order.</summary>
sealed class MemoryStore : ILicenseStateStore
{
    public DeviceIdentity? Identity;
    /// <summary>
    /// Starts as the empty cache rather than null, so a fresh store loads a usable cache.
    /// </summary>
    public LicenseCache Cache = LicenseCache.Empty;
    /// <summary>
    /// Gets "identity" or "cache" on each save, so a test can assert order, e.g. ["identity",
    /// "cache"].
    /// </summary>
    public readonly List<string> Log = [];
    public bool TamperDetected { get; set; }
    public DeviceIdentity? LoadIdentity() => Identity;
    public void SaveIdentity(DeviceIdentity identity) { Identity = identity; Log.Add("identity"); }
    public LicenseCache LoadCache() => Cache;
    public void SaveCache(LicenseCache cache) { Cache = cache; Log.Add("cache"); }
}

/// <summary>A licence server of the test's own: each call answers through the test's delegate.</summary>
sealed class FakeServer : ILicenseServer
{
    /// <summary>
    /// Each call makes a new challenge id and a base64 nonce of 32 random bytes.
    /// </summary>
    public Func<ServerReply<ChallengeReply>> Challenge = () =>
        ServerReply<ChallengeReply>.Ok(new(Guid.NewGuid(), Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))));
    /// <summary>
    /// Both defaults reject, so a test must replace Activate or Validate before the client can
    /// receive a document.
    /// </summary>
    public Func<ActivationBody, ServerReply<DocumentReply>> Activate = _ => ServerReply<DocumentReply>.Rejected("license_not_found", "Lisans bulunamadı.");
    public Func<ValidationBody, ServerReply<DocumentReply>> Validate = _ => ServerReply<DocumentReply>.Rejected("device_not_found", "Kayıt yok.");
    /// <summary>
    /// Counts calls to all three async methods, challenges included.
    /// </summary>
    public int Calls;
    public readonly Dictionary<Guid, byte[]> Nonces = [];

    public Task<ServerReply<ChallengeReply>> ChallengeAsync(CancellationToken ct)
    {
        Calls++;
        var reply = Challenge();
        // A nonce is stored only when the reply has a value and its nonce decodes as base64. A
        // repeated id overwrites the earlier nonce, and Proves is false for an id that was never
        // stored.
        if (reply.Value is { } c && TryBase64(c.Nonce) is { } nonce) Nonces[c.ChallengeId] = nonce;
        return Task.FromResult(reply);
    }
    public Task<ServerReply<DocumentReply>> ActivateAsync(ActivationBody body, CancellationToken ct) { Calls++; return Task.FromResult(Activate(body)); }
    public Task<ServerReply<DocumentReply>> ValidateAsync(ValidationBody body, CancellationToken ct) { Calls++; return Task.FromResult(Validate(body)); }

    /// <summary>Whether a proof is the device's signature over the challenge this server issued.</summary>
    public bool Proves(byte[] devicePublicKey, Guid challengeId, string signature) =>
        Nonces.TryGetValue(challengeId, out var nonce) && DeviceProof.Verify(devicePublicKey, challengeId, nonce, Convert.FromBase64String(signature));

    /// <summary>
    /// Returns null on malformed base64 instead of throwing.
    /// </summary>
    static byte[]? TryBase64(string s) { try { return Convert.FromBase64String(s); } catch (FormatException) { return null; } }
}

/// <summary>A wall clock the test sets; elapsed time still comes from the real monotonic counter.</summary>
sealed class WallClock(DateTimeOffset now) : TimeProvider
{
    public override DateTimeOffset GetUtcNow() => now;
}

static class Docs
{
    /// <summary>A key the tests make for themselves; it signs documents only to reach rejections.</summary>
    public static readonly Key TestKey = SigningKeys.ImportPrivateKey(SigningKeys.GeneratePrivateKey());
    /// <summary>
    /// A second, independent key whose public half differs from TestPublicKey.
    /// </summary>
    public static readonly Key OtherKey = SigningKeys.ImportPrivateKey(SigningKeys.GeneratePrivateKey());
    public static byte[] TestPublicKey => SigningKeys.PublicKeyOf(TestKey);

    /// <summary>
    /// A WallClock is passed only when a time is given; otherwise the client gets null.
    /// </summary>
    public static LicenseClient Client(MemoryStore store, ILicenseServer server, DateTimeOffset? now = null) =>
        new(new LicenseClientOptions { ServerPublicKey = TestPublicKey, AppVersion = "1.0.0", DeviceName = "TEZGAH-1" },
            server, store, now is { } n ? new WallClock(n) : null);

    /// <summary>
    /// Uses a new private key each time, and a random device id unless one is given.
    /// </summary>
    public static DeviceIdentity Device(Guid? deviceId = null) => new(SigningKeys.GeneratePrivateKey(), deviceId ?? Guid.NewGuid());

    public static byte[] PublicKeyOf(DeviceIdentity device) => SigningKeys.PublicKeyOf(SigningKeys.ImportPrivateKey(device.PrivateKey));

    /// <summary>
    /// Issue and validation times both equal serverTime. Expiry is serverTime plus 30 days, and the
    /// offline deadline is serverTime plus LicenseRules.OfflineTolerance. The key id comes from
    /// TestPublicKey and the device key id from the device key, and challengeId is echoed back.
    /// </summary>
    public static LicenseDocumentPayload Payload(byte[] devicePublicKey, Guid deviceId, Guid challengeId, DateTimeOffset serverTime) => new(
        LicenseDocument.Version, SigningKeys.KeyIdOf(TestPublicKey), Guid.NewGuid(), Guid.NewGuid(), deviceId,
        SigningKeys.DeviceKeyIdOf(devicePublicKey), LicenseDocument.ActiveStatus, LicenseFeatures.All, "yillik", 1,
        serverTime, serverTime, serverTime.AddDays(30), serverTime + LicenseRules.OfflineTolerance, challengeId);
}
