using NSec.Cryptography;
using BrivoVia.Licensing.Domain;

namespace BrivoVia.Licensing.Client;

/// <summary>
/// Client-side license enforcement. The host constructs this with its <see cref="ILicenseServer"/> and state
/// store and installs it via <see cref="LicenseGate"/> before doing any work.
///
/// <see cref="Evaluate"/> returns Allowed only when a signed, fresh, clock-checked document exists; every other
/// state denies with a one-line Turkish reason.
/// </summary>
public sealed class LicenseClient
{
    /// <summary>
    /// Server rejection codes that end the session: once seen, every later evaluation returns the
    /// same denial until a successful exchange clears it.
    /// </summary>
    private static readonly HashSet<string> TerminalCodes =
    [
        "license_expired",
        "license_suspended",
        "license_revoked",
        "license_not_active",
        "device_removed",
        "device_not_found",
    ];

    private static readonly SignatureAlgorithm Algorithm = SignatureAlgorithm.Ed25519;
    /// <summary>
    /// Minimum gap between persisted high-water-mark updates, so evaluation does not write the
    /// store on every call.
    /// </summary>
    private static readonly TimeSpan MarkInterval = TimeSpan.FromMinutes(1);

    private readonly LicenseClientOptions _options;
    private readonly ILicenseServer _server;
    private readonly ILicenseStateStore _store;
    private readonly TimeProvider _clock;

    private readonly object _sync = new();
    private DeviceIdentity? _identity;
    private LicenseCache _cache;
    private readonly bool _tampered;

    // Monotonic anchor: last observed time, paired with the timestamp at which it was observed.
    private DateTimeOffset _anchorTime;
    /// <summary>
    /// Timestamp from the clock's monotonic counter when the anchor was set; elapsed time since it
    /// is added to the anchor time.
    /// </summary>
    private long _anchorStamp;
    /// <summary>
    /// Set only after a server document is accepted; until then the anchor comes from the local
    /// wall clock and the wall clock is cross-checked.
    /// </summary>
    private bool _anchorTrusted;

    // A terminal rejection is kept in memory, so the client stays denied for the rest of the session.
    private LicenseVerdict? _blocked;

    /// <summary>Why the last server-supplied document was not accepted, for diagnostics. Empty when it was.</summary>
    public string LastRejection { get; private set; } = "";

    public LicenseClient(
        LicenseClientOptions options,
        ILicenseServer server,
        ILicenseStateStore store,
        TimeProvider? clock = null)
    {
        _options = options;
        _server = server;
        _store = store;
        _clock = clock ?? TimeProvider.System;
        _identity = store.LoadIdentity();
        _cache = store.LoadCache();
        _tampered = store.TamperDetected;

        var now = _clock.GetUtcNow();
        // Starting below the stored high-water mark would let a rolled-back clock reopen an
        // expired window, so the anchor never starts earlier than it.
        _anchorTime = now > _cache.HighWaterMark ? now : _cache.HighWaterMark;
        _anchorStamp = _clock.GetTimestamp();
    }

    /// <summary>Decide entitlement from local state only, with no network I/O.</summary>
    public LicenseVerdict Evaluate()
    {
        lock (_sync)
        {
            return EvaluateLocked(online: false);
        }
    }

    /// <summary>
    /// Run one proof-of-possession exchange and return the fresh verdict. Transient network or parsing failures
    /// fall back to <see cref="Evaluate"/> so an outage never clears a working entitlement by itself.
    /// </summary>
    public async Task<LicenseVerdict> RefreshAsync(CancellationToken ct = default)
    {
        DeviceIdentity? identity;
        lock (_sync)
        {
            identity = _identity;
        }

        // With no bound device id there is nothing to validate, so the local verdict stands.
        if (identity?.DeviceId is not { } deviceId)
        {
            return Evaluate();
        }

        var challenge = await _server.ChallengeAsync(ct);
        if (challenge.Kind != ReplyKind.Ok)
        {
            return Evaluate();
        }

        var (challengeId, proof) = Prove(identity, challenge.Value!);
        if (proof is null)
        {
            return Evaluate();
        }

        var validated = await _server.ValidateAsync(
            new ValidationBody(deviceId, challengeId, proof, _options.AppVersion), ct);

        lock (_sync)
        {
            switch (validated.Kind)
            {
                case ReplyKind.Ok:
                    // A reply that fails acceptance leaves the previous document in force rather
                    // than denying outright.
                    return AcceptLocked(validated.Value!, challengeId, deviceId) ?? EvaluateLocked(online: false);
                // Only listed codes block; any other rejection is treated as transient and falls
                // back to the local verdict.
                case ReplyKind.Rejected when TerminalCodes.Contains(validated.Code!):
                    return BlockLocked(validated.Code!, validated.Message!);
                default:
                    return EvaluateLocked(online: false);
            }
        }
    }

    /// <summary>
    /// First-time or re-activation. A device keypair is created and stored when none exists yet.
    /// </summary>
    public async Task<LicenseVerdict> ActivateAsync(string licenseCode, CancellationToken ct = default)
    {
        DeviceIdentity identity;
        lock (_sync)
        {
            if (_identity is null)
            {
                // The identity is saved before any network call, so a later retry proves
                // possession with the same keypair.
                _identity = NewIdentity();
                _store.SaveIdentity(_identity);
            }
            identity = _identity;
        }

        var challenge = await _server.ChallengeAsync(ct);
        if (challenge.Kind != ReplyKind.Ok)
        {
            return LicenseVerdict.Deny(challenge.Code!, challenge.Message!);
        }

        var (challengeId, proof) = Prove(identity, challenge.Value!);
        if (proof is null)
        {
            return LicenseVerdict.Deny("server_unreachable", "Sunucu yanıtı okunamadı.");
        }

        var replied = await _server.ActivateAsync(
            new ActivationBody(
                licenseCode,
                Convert.ToBase64String(PublicKeyOf(identity)),
                _options.DeviceName,
                _options.AppVersion,
                challengeId,
                proof),
            ct);

        lock (_sync)
        {
            if (replied.Kind != ReplyKind.Ok)
            {
                return LicenseVerdict.Deny(replied.Code!, replied.Message!);
            }

            // Passing null skips the device-id match because activation is where the server
            // assigns that id.
            return AcceptLocked(replied.Value!, challengeId, expectedDeviceId: null)
                   ?? LicenseVerdict.Deny(LastRejection, "Sunucudan gelen lisans belgesi kabul edilmedi.", online: true);
        }
    }

    /// <summary>
    /// Refresh on a fixed interval until cancelled. Hosts that rarely come back online still lose entitlement
    /// because every <see cref="Evaluate"/> re-checks the document expiry locally.
    /// </summary>
    public async Task RunBackgroundRefreshAsync(TimeSpan interval, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(interval, _clock);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                try
                {
                    await RefreshAsync(ct);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // Swallow and retry next tick; an unhandled background fault must not take the host down.
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private LicenseVerdict? AcceptLocked(DocumentReply reply, Guid challengeId, Guid? expectedDeviceId)
    {
        // Checks run in order: signature, challenge binding, status, device key, device id, then
        // freshness, and the first failure names the rejection.
        var verified = LicenseDocument.Verify(reply.Document, _options.ServerPublicKey);
        var rejection = verified switch
        {
            null => "invalid_document",
            _ when verified.ChallengeId != challengeId => "challenge_mismatch",
            _ when verified.Status != "active" => "license_not_active",
            _ when verified.DeviceKeyId != SigningKeys.DeviceKeyIdOf(PublicKeyOf(_identity!)) => "wrong_device",
            _ when expectedDeviceId is { } id && verified.DeviceId != id => "wrong_device",
            _ when verified.ServerTime < _cache.MinServerTime => "stale_document",
            _ => null,
        };
        // The null check on verified also satisfies the compiler; it is already covered by the
        // invalid_document case.
        if (rejection is not null || verified is null)
        {
            LastRejection = rejection ?? "invalid_document";
            return null;
        }

        // Adopt the device id the server bound, so the next proof targets the right device.
        if (_identity!.DeviceId != verified.DeviceId)
        {
            _identity = _identity with { DeviceId = verified.DeviceId };
            _store.SaveIdentity(_identity);
        }

        // Both the high-water mark and the minimum server time move to the document's server time,
        // so older documents are rejected from now on.
        _cache = new LicenseCache(reply.Document, verified.ServerTime, verified.ServerTime);
        _store.SaveCache(_cache);

        // Re-anchoring to server time makes later evaluations measure elapsed time from the
        // server, independent of the wall clock.
        _anchorTime = verified.ServerTime;
        _anchorStamp = _clock.GetTimestamp();
        _anchorTrusted = true;

        // A successful exchange clears any previously cached terminal verdict.
        _blocked = null;

        return EvaluateLocked(online: true);
    }

    private LicenseVerdict BlockLocked(string code, string message)
    {
        var (now, _) = NowLocked();

        // A terminal rejection drops the stored document and advances the stored time marks.
        _cache = new LicenseCache(null, Max(_cache.HighWaterMark, now), Max(_cache.MinServerTime, now));
        _store.SaveCache(_cache);

        _blocked = LicenseVerdict.Deny(code, message, online: true);
        return _blocked;
    }

    private LicenseVerdict EvaluateLocked(bool online)
    {
        if (_blocked is not null)
        {
            return _blocked;
        }
        if (_identity?.DeviceId is not { } deviceId)
        {
            return _tampered
                ? LicenseVerdict.Deny("state_tampered", "Lisans kaydı okunamadı (değiştirilmiş veya başka bilgisayardan kopyalanmış). Lisansı yeniden etkinleştirin.")
                : LicenseVerdict.Deny("not_activated", "Bu bilgisayar için lisans etkinleştirilmemiş.");
        }

        if (_cache.Document is null)
        {
            return _tampered
                ? LicenseVerdict.Deny("state_tampered", "Lisans kaydı okunamadı. İnternete bağlanıp tekrar deneyin.")
                : LicenseVerdict.Deny("needs_online", "Lisansı doğrulamak için internete bağlanın.");
        }

        var verified = LicenseDocument.Verify(_cache.Document, _options.ServerPublicKey);
        if (verified is null)
        {
            return LicenseVerdict.Deny("invalid_document", "Kayıtlı lisans belgesi doğrulanamadı. İnternete bağlanın.");
        }
        if (verified.Status != "active")
        {
            return LicenseVerdict.Deny("license_not_active", "Lisans etkin değil.");
        }
        if (verified.DeviceId != deviceId || verified.DeviceKeyId != SigningKeys.DeviceKeyIdOf(PublicKeyOf(_identity)))
        {
            return LicenseVerdict.Deny("wrong_device", "Lisans belgesi bu bilgisayara ait değil.");
        }
        if (verified.ServerTime < _cache.MinServerTime)
        {
            return LicenseVerdict.Deny("stale_document", "Eski tarihli lisans belgesi kabul edilmez. İnternete bağlanın.");
        }

        var (now, suspect) = NowLocked();
        // A document claiming a server time more than the tolerance ahead of local time means the
        // local clock was set back; for example, with a 10-minute tolerance, a document stamped
        // 12:00 is refused while now is before 11:50.
        if (suspect || now < verified.ServerTime - _options.ClockTolerance)
        {
            return LicenseVerdict.Deny("clock_rollback", "Bilgisayar saati geri alınmış görünüyor. Saati düzeltip internete bağlanın.");
        }

        // The mark is persisted before the expiry checks, so time observed even during a denied
        // evaluation still counts toward rollback detection on the next start.
        if (now - _cache.HighWaterMark >= MarkInterval)
        {
            _cache = _cache with { HighWaterMark = now };
            _store.SaveCache(_cache);
        }

        // The license term is checked before the offline window so an ended license reports
        // license_expired, not offline_expired.
        if (now >= verified.LicenseExpiresAt)
        {
            return LicenseVerdict.Deny("license_expired", "Lisans süresi doldu. Yenilemek için bizimle iletişime geçin.");
        }
        if (now >= verified.ExpiresAt)
        {
            return LicenseVerdict.Deny("offline_expired", "Lisans 72 saattir doğrulanamadı. İnternete bağlanın.");
        }

        return new LicenseVerdict(true, "valid", "Lisans geçerli.", verified, online);
    }

    /// <summary>
    /// Current best estimate of server-equivalent time, never earlier than any time already observed, and
    /// flagged suspect when the wall clock sits undeniably behind that anchor.
    /// </summary>
    private (DateTimeOffset Now, bool Suspect) NowLocked()
    {
        // Elapsed time comes from the monotonic timestamp, so changing the wall clock does not
        // affect this value.
        var monotonic = _anchorTime + _clock.GetElapsedTime(_anchorStamp);
        if (_anchorTrusted)
        {
            // A trusted anchor ignores the wall clock entirely, so it cannot be suspect.
            return (monotonic, false);
        }

        var wall = _clock.GetUtcNow();
        var floor = Max(monotonic, _cache.HighWaterMark);
        // The result never goes below the floor; suspect is raised only when the wall clock lags
        // the floor by more than the tolerance.
        return (Max(wall, floor), wall < floor - _options.ClockTolerance);
    }

    /// <summary>Sign the server challenge. A malformed nonce is reported as null proof, never as an exception.</summary>
    private static (Guid ChallengeId, string? Proof) Prove(DeviceIdentity identity, ChallengeReply challenge)
    {
        byte[] nonce;
        try
        {
            nonce = Convert.FromBase64String(challenge.Nonce);
        }
        catch (FormatException)
        {
            // The challenge id is still returned so callers can report on the same challenge.
            return (challenge.ChallengeId, null);
        }

        using var key = ImportKey(identity);
        return (challenge.ChallengeId, Convert.ToBase64String(DeviceProof.Sign(key, challenge.ChallengeId, nonce)));
    }

    private static Key ImportKey(DeviceIdentity identity) =>
        Key.Import(Algorithm, identity.PrivateKey, KeyBlobFormat.RawPrivateKey);

    private static DeviceIdentity NewIdentity()
    {
        // Plaintext export is required because the private key is stored as raw bytes in the
        // identity.
        using var key = Key.Create(Algorithm, new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });
        return new DeviceIdentity(key.Export(KeyBlobFormat.RawPrivateKey), null);
    }

    private static byte[] PublicKeyOf(DeviceIdentity identity)
    {
        using var key = ImportKey(identity);
        return key.PublicKey.Export(KeyBlobFormat.RawPublicKey);
    }

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;
}
