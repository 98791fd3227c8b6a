/*
 * Exercises the licence client end to end, starting with activation against a local stub server
 * and against FakeServer replies that are each signed to break one acceptance rule. It then covers
 * refresh with rejected, failing and unbound devices, the background refresh loop, offline
 * evaluation of stored state and the static LicenseGate. The last tests check HttpLicenseServer's
 * mapping of HTTP statuses, JSON bodies and transport failures to replies. MemoryStore holds
 * identity and cache in memory, and its Log collects identity saves and, through LogHandler,
 * request paths in one list, so tests can check what happened in which order. Docs supplies test
 * keys, payloads and a wired client.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using BrivoVia.Licensing.Client;
using BrivoVia.Licensing.Domain;

namespace Security.Tests.Licensing;

public class ClientTests
{
    /// <summary>The public key pinned in 002_BrivoVia/src/LicenseSetup.cs.</summary>
    const string PinnedServerKey = "QW8ZjOlTgSHcEgRdLe8owkn0//ZcfNjbR3DeHyie3KY=";

    /// <summary>
    /// Wraps a document signed with the default test key, or with signer when given, in an Ok reply
    /// for deviceId. The reply's device id and the payload's can differ, and the other_device
    /// refresh case relies on that.
    /// </summary>
    static ServerReply<DocumentReply> Reply(LicenseDocumentPayload payload, Guid deviceId, NSec.Cryptography.Key? signer = null) =>
        ServerReply<DocumentReply>.Ok(new(deviceId, LicenseDocument.Sign(payload, signer ?? Docs.TestKey)));

    /// <summary>Records each request in the store's log, so the test sees the order of saves and calls.</summary>
    sealed class LogHandler(List<string> log) : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Logs the path before forwarding to a real HttpClientHandler, so an entry appears even
        /// when the request then fails.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            log.Add(request.RequestUri!.AbsolutePath);
            return base.SendAsync(request, ct);
        }
    }

    // The client joined as LicenseSetup joins it, against stubs/licence-server.
    [Fact]
    public async Task Activation_against_the_licence_server_stub_is_refused_after_the_identity_is_saved()
    {
        // The stub starts with argument "0", and its first stdout line is read below as the
        // server's base address.
        using var stub = Process.Start(new ProcessStartInfo("python3", [Path.Combine(Phone.Root, "stubs", "licence-server", "licence_server.py"), "0"])
            { RedirectStandardOutput = true, UseShellExecute = false })!;
        try
        {
            // LicenseSetup reads the address from BRIVOVIA_LICENSE_SERVER or Licensing:ServerUrl; here it is the stub's.
            var server = (await stub.StandardOutput.ReadLineAsync())!;
            var store = new MemoryStore();
            // Sharing store.Log puts identity saves and both requests into one ordered list.
            var http = new HttpClient(new LogHandler(store.Log)) { BaseAddress = new Uri(server), Timeout = TimeSpan.FromSeconds(8) };
            var client = new LicenseClient(new LicenseClientOptions { ServerPublicKey = Convert.FromBase64String(PinnedServerKey), AppVersion = "1.0.0" },
                new HttpLicenseServer(http), store, null);

            var verdict = await client.ActivateAsync(LicenseCode.Generate());
            Assert.Equal((false, "license_not_found", "Lisans bulunamadı."), (verdict.Allowed, verdict.Code, verdict.Message));
            // The device identity is saved before the challenge request and activation follows it;
            // the refusal leaves the identity unbound.
            Assert.Equal(["identity", "/api/licenses/challenge", "/api/licenses/activate"], store.Log);
            Assert.Null(store.Identity!.DeviceId);

            // A retry proves possession with the same saved keypair.
            var identity = store.Identity;
            // The second attempt reuses the very same identity object rather than generating a new
            // one.
            Assert.Equal("license_not_found", (await client.ActivateAsync(LicenseCode.Generate())).Code);
            Assert.Same(identity, store.Identity);
            // With no bound device, the offline verdict is not_activated.
            Assert.Equal("not_activated", client.Evaluate().Code);
        }
        finally
        {
            // The kill runs in finally, so the stub process does not outlive a failing test.
            stub.Kill();
        }
    }

    // Every document the test's server signs breaks one acceptance rule; the client must name it.
    [Theory]
    [InlineData("forged", "invalid_document")]
    [InlineData("challenge", "challenge_mismatch")]
    [InlineData("suspended", "license_not_active")]
    [InlineData("device", "wrong_device")]
    [InlineData("stale", "stale_document")]
    public async Task Activation_refuses_a_document_that_breaks_a_rule(string fault, string code)
    {
        var now = DateTimeOffset.UtcNow;
        // The cache starts with no document and both times one hour back; the stale case depends
        // on that mark.
        var store = new MemoryStore { Cache = new LicenseCache(null!, now.AddHours(-1), now.AddHours(-1)) };
        var server = new FakeServer();
        server.Activate = body =>
        {
            var devicePublicKey = Convert.FromBase64String(body.PublicKey);
            // The request must carry a valid proof over the challenge id, made with the device key
            // it sends, along with the fixed code, device name and version.
            Assert.True(server.Proves(devicePublicKey, body.ChallengeId, body.Signature));
            Assert.Equal(("TORDEREX-ABCD", "TEZGAH-1", "1.0.0"), (body.LicenseCode, body.DeviceName, body.AppVersion));
            // The payload is built for the sender's key and challenge at the current time, so each
            // branch below changes only one thing.
            var payload = Docs.Payload(devicePublicKey, Guid.NewGuid(), body.ChallengeId, now);
            // forged signs with another key, challenge swaps the challenge id, suspended changes
            // the status, and device puts the test key's device key id in place of the device's.
            // The default sets the server time to now minus two hours, which is before the cache
            // mark of now minus one hour.
            return fault switch
            {
                "forged" => Reply(payload, payload.DeviceId, Docs.OtherKey),
                "challenge" => Reply(payload with { ChallengeId = Guid.NewGuid() }, payload.DeviceId),
                "suspended" => Reply(payload with { Status = "suspended" }, payload.DeviceId),
                "device" => Reply(payload with { DeviceKeyId = SigningKeys.DeviceKeyIdOf(Docs.TestPublicKey) }, payload.DeviceId),
                _ => Reply(payload with { ServerTime = now.AddHours(-2) }, payload.DeviceId),
            };
        };
        var client = Docs.Client(store, server);

        var verdict = await client.ActivateAsync("TORDEREX-ABCD");

        // The refusal is reported as an online verdict because the server did answer, and
        // LastRejection holds the same code.
        Assert.Equal((false, code, true), (verdict.Allowed, verdict.Code, verdict.Online));
        Assert.Equal(code, client.LastRejection);
        // Nothing from the refused document is kept: the device stays unbound, the cache document
        // stays null and the log holds only the identity entry.
        Assert.Null(store.Identity!.DeviceId);
        Assert.Null(store.Cache.Document);
        Assert.Equal(["identity"], store.Log);
    }

    [Theory]
    [InlineData(false, "server_unreachable", "Lisans sunucusuna ulaşılamadı.")]
    [InlineData(true, "server_unreachable", "Sunucu yanıtı okunamadı.")]
    public async Task Activation_without_a_usable_challenge_is_denied_before_activating(bool badNonce, string code, string message)
    {
        // "%%%" is not valid base64, so an Ok challenge reply still cannot be used. It is denied
        // as server_unreachable, but with the message for an unreadable reply.
        var server = new FakeServer
        {
            Challenge = () => badNonce
                ? ServerReply<ChallengeReply>.Ok(new(Guid.NewGuid(), "%%%"))
                : ServerReply<ChallengeReply>.Unreachable("Lisans sunucusuna ulaşılamadı."),
        };
        var verdict = await Docs.Client(new MemoryStore(), server).ActivateAsync("TORDEREX-ABCD");
        Assert.Equal((false, code, message), (verdict.Allowed, verdict.Code, verdict.Message));
        // A single call means only the challenge was requested and activation was never sent.
        Assert.Equal(1, server.Calls);
    }

    [Fact]
    public async Task Refresh_without_a_bound_device_keeps_the_local_verdict_and_stays_offline()
    {
        var server = new FakeServer();
        // An identity without a DeviceId was never bound, so refresh answers from local state.
        var store = new MemoryStore { Identity = Docs.Device() with { DeviceId = null } };
        Assert.Equal("not_activated", (await Docs.Client(store, server).RefreshAsync()).Code);
        // Zero calls: refresh does not even ask for a challenge.
        Assert.Equal(0, server.Calls);
    }

    [Theory]
    [InlineData("license_revoked", "license_revoked")]
    [InlineData("device_removed", "device_removed")]
    [InlineData("bad_proof", "needs_online")]
    public async Task Refresh_blocks_the_session_on_a_terminal_code_only(string serverCode, string code)
    {
        var now = DateTimeOffset.UtcNow;
        var device = Docs.Device();
        var store = new MemoryStore { Identity = device, Cache = new LicenseCache(null!, now.AddHours(-1), now.AddHours(-1)) };
        var server = new FakeServer();
        // Validate checks the proof over the challenge id with the stored device's key, and checks
        // that the request names that device's id.
        server.Validate = body =>
        {
            Assert.True(server.Proves(Docs.PublicKeyOf(device), body.ChallengeId, body.Signature));
            Assert.Equal(device.DeviceId, body.DeviceId);
            return ServerReply<DocumentReply>.Rejected(serverCode, "Sunucu reddetti.");
        };
        var client = Docs.Client(store, server);

        // license_revoked and device_removed come back unchanged and stick in Evaluate; the other
        // rejection here, bad_proof, becomes needs_online.
        Assert.Equal(code, (await client.RefreshAsync()).Code);
        Assert.Equal(code, client.Evaluate().Code);
        // Only the terminal codes write the cache, moving its mark from one hour back to at least
        // now; bad_proof leaves it where it was.
        Assert.Equal(code != "needs_online", store.Cache.HighWaterMark >= now);
    }

    [Theory]
    [InlineData("challenge_down", "")]
    [InlineData("bad_nonce", "")]
    [InlineData("validate_down", "")]
    [InlineData("other_device", "wrong_device")]
    public async Task Refresh_that_fails_keeps_the_local_verdict(string fault, string rejection)
    {
        var now = DateTimeOffset.UtcNow;
        var device = Docs.Device();
        var store = new MemoryStore { Identity = device, Cache = new LicenseCache(null!, now.AddHours(-1), now.AddHours(-1)) };
        // other_device answers with a properly signed document whose payload device id is a fresh
        // Guid rather than the stored one. Every other fault leaves validate unreachable.
        var server = new FakeServer
        {
            Validate = body => fault == "other_device"
                ? Reply(Docs.Payload(Docs.PublicKeyOf(device), Guid.NewGuid(), body.ChallengeId, now), Guid.NewGuid())
                : ServerReply<DocumentReply>.Unreachable("Lisans sunucusuna ulaşılamadı."),
        };
        // challenge_down fails before validate is reached, and bad_nonce returns a nonce that
        // cannot be decoded.
        if (fault == "challenge_down") server.Challenge = () => ServerReply<ChallengeReply>.Unreachable("Lisans sunucusuna ulaşılamadı.");
        if (fault == "bad_nonce") server.Challenge = () => ServerReply<ChallengeReply>.Ok(new(Guid.NewGuid(), "%%%"));
        var client = Docs.Client(store, server);

        var verdict = await client.RefreshAsync();

        // Every fault ends offline with needs_online, including the case where the server did
        // answer.
        Assert.Equal((false, "needs_online", false), (verdict.Allowed, verdict.Code, verdict.Online));
        // Only a document that was actually refused sets LastRejection; the transport faults leave
        // it empty.
        Assert.Equal(rejection, client.LastRejection);
        Assert.Equal(device, store.Identity);
        // The identity is unchanged and nothing reaches the store log.
        Assert.Empty(store.Log);
    }

    [Fact]
    public async Task Background_refresh_survives_faults_until_cancelled()
    {
        var server = new FakeServer();
        // The first challenge throws and later ones return Unreachable, so the loop must survive
        // an exception to reach three calls.
        server.Challenge = () => server.Calls == 1 ? throw new InvalidOperationException("arıza") : ServerReply<ChallengeReply>.Unreachable("yok");
        var client = Docs.Client(new MemoryStore { Identity = Docs.Device() }, server);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        // Runs every 20 ms, and the wait below polls until three calls have been made or the
        // ten-second safety cancel fires.
        var loop = client.RunBackgroundRefreshAsync(TimeSpan.FromMilliseconds(20), cts.Token);
        while (server.Calls < 3 && !cts.IsCancellationRequested) await Task.Delay(10);
        cts.Cancel();
        // Awaiting the loop after cancelling requires it to end without throwing.
        await loop;

        Assert.True(server.Calls >= 3);
    }

    // The offline verdict from the stored state alone.
    [Theory]
    [InlineData("none", "not_activated")]
    [InlineData("tampered", "state_tampered")]
    [InlineData("no_document", "needs_online")]
    [InlineData("tampered_document", "state_tampered")]
    [InlineData("forged", "invalid_document")]
    [InlineData("suspended", "license_not_active")]
    [InlineData("device", "wrong_device")]
    [InlineData("stale", "stale_document")]
    [InlineData("future_document", "clock_rollback")]
    [InlineData("clock_set_back", "clock_rollback")]
    [InlineData("licence_ended", "license_expired")]
    [InlineData("offline_too_long", "offline_expired")]
    public void Evaluate_denies_every_state_but_a_fresh_signed_document(string state, string code)
    {
        var now = DateTimeOffset.UtcNow;
        var device = Docs.Device();
        // Every case starts from a valid payload for the stored device with server time one hour
        // back, and one switch arm then breaks a single rule.
        var payload = Docs.Payload(Docs.PublicKeyOf(device), device.DeviceId!.Value, Guid.NewGuid(), now.AddHours(-1));
        payload = state switch
        {
            "suspended" => payload with { Status = "suspended" },
            "device" => payload with { DeviceId = Guid.NewGuid() },
            "future_document" => payload with { ServerTime = now.AddHours(1) },
            "licence_ended" => payload with { LicenseExpiresAt = now.AddMinutes(-1), ExpiresAt = now.AddMinutes(-2) },
            "offline_too_long" => payload with { ExpiresAt = now.AddMinutes(-1) },
            _ => payload,
        };
        // no_document and tampered_document store no document, and forged signs with the other
        // key.
        var document = state is "no_document" or "tampered_document" ? null : LicenseDocument.Sign(payload, state == "forged" ? Docs.OtherKey : Docs.TestKey);
        // clock_set_back stores a mark two hours ahead of the clock; the other cases store one
        // hour back.
        var mark = state == "clock_set_back" ? now.AddHours(2) : now.AddHours(-1);
        // tampered has no identity yet yields state_tampered rather than not_activated, so
        // tampering is checked before identity. The stale case sets the cache's third time to now,
        // which is later than the document's server time one hour back.
        var store = new MemoryStore
        {
            Identity = state is "none" or "tampered" ? null : device,
            TamperDetected = state.StartsWith("tampered"),
            Cache = new LicenseCache(document!, mark, state == "stale" ? now : now.AddHours(-1)),
        };

        var verdict = Docs.Client(store, new FakeServer(), now).Evaluate();

        // A denied verdict carries no document, whatever the reason.
        Assert.Equal((false, code, null), (verdict.Allowed, verdict.Code, verdict.Document));
        // No feature is allowed on a denial.
        Assert.False(verdict.Allows(LicenseFeatures.Scan));
        // Time seen during an evaluation is kept even when the licence is refused.
        if (state.EndsWith("_long") || state.EndsWith("_ended")) Assert.True(store.Cache.HighWaterMark >= now);
    }

    [Fact]
    public void Gate_denies_without_a_client_and_with_a_denying_one_and_installs_once()
    {
        // Before any Install, the gate refuses with its not-validated reason.
        Assert.False(LicenseGate.Allows(LicenseFeatures.Scan, out var reason));
        Assert.Equal("Lisans doğrulanmadı.", reason);

        var client = Docs.Client(new MemoryStore(), new FakeServer());
        LicenseGate.Install(client);
        // Once a client is installed, the gate passes on that client's not-activated reason.
        Assert.False(LicenseGate.Allows(LicenseFeatures.Remove, out reason));
        Assert.Equal("Bu bilgisayar için lisans etkinleştirilmemiş.", reason);
        // Installing a second time throws, even with the same client.
        Assert.Throws<InvalidOperationException>(() => LicenseGate.Install(client));
    }

    sealed class Answer(Func<HttpRequestMessage, CancellationToken, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Answers every request through the given function, with no network involved.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => Task.FromResult(answer(request, ct));
    }

    /// <summary>
    /// Builds a server over Answer with a fixed base address, so the full request URI can be
    /// checked exactly.
    /// </summary>
    static HttpLicenseServer Over(Func<HttpRequestMessage, CancellationToken, HttpResponseMessage> answer) =>
        new(new HttpClient(new Answer(answer)) { BaseAddress = new Uri("http://licence.test/") });

    [Theory]
    [InlineData(200, """{"challengeId":"6f1d2c1e-0000-4000-8000-000000000001","nonce":"AAEC"}""", ReplyKind.Ok, "ok")]
    [InlineData(200, "null", ReplyKind.Unreachable, "server_unreachable")]
    [InlineData(200, "<html>", ReplyKind.Unreachable, "server_unreachable")]
    [InlineData(403, """{"error":"license_revoked","message":"Lisans iptal edilmiş."}""", ReplyKind.Rejected, "license_revoked")]
    [InlineData(400, "Bad Request", ReplyKind.Rejected, "rejected")]
    [InlineData(500, """{"error":"license_revoked","message":"x"}""", ReplyKind.Unreachable, "server_unreachable")]
    [InlineData(502, "", ReplyKind.Unreachable, "server_unreachable")]
    [InlineData(429, """{"error":"slow_down","message":"x"}""", ReplyKind.Unreachable, "server_unreachable")]
    public async Task Http_statuses_map_to_reply_kinds(int status, string body, ReplyKind kind, string code)
    {
        // Captures the request so its method and full URI can be checked after the call.
        HttpRequestMessage? sent = null;
        var reply = await Over((request, _) =>
        {
            sent = request;
            return new((HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }).ChallengeAsync(default);

        // In these cases, 200 with a parsable body is Ok, while 200 with null or non-JSON counts
        // as unreachable. 400 and 403 are Rejected, and 429, 500 and 502 are unreachable even when
        // the body names an error.
        Assert.Equal((kind, code), (reply.Kind, reply.Code));
        Assert.Equal((HttpMethod.Post, "http://licence.test/api/licenses/challenge"), (sent!.Method, sent.RequestUri!.ToString()));
        // 403 passes the server's own message through, while 400 with a non-JSON body gets the
        // code "rejected" and a generic message.
        if (kind == ReplyKind.Rejected) Assert.Equal(status == 403 ? "Lisans iptal edilmiş." : "Lisans sunucusu isteği reddetti.", reply.Message);
        if (kind == ReplyKind.Ok) Assert.Equal("AAEC", reply.Value!.Nonce);
    }

    [Fact]
    public async Task Http_body_goes_out_as_json_with_the_server_field_names()
    {
        string? json = null;
        await Over((request, _) =>
        {
            // Reads the body synchronously inside the handler, before the response is returned.
            json = request.Content!.ReadAsStringAsync().Result;
            return new(HttpStatusCode.NotFound);
        }).ValidateAsync(new ValidationBody(Guid.Empty, Guid.Empty, "c2ln", "1.0.0"), default);
        // Field names are camelCase in declaration order, and Guid.Empty is written out in full.
        Assert.Equal("""{"deviceId":"00000000-0000-0000-0000-000000000000","challengeId":"00000000-0000-0000-0000-000000000000","signature":"c2ln","appVersion":"1.0.0"}""", json);
    }

    [Fact]
    public async Task Transport_failures_are_unreachable_but_caller_cancellation_is_thrown()
    {
        // A refused connection becomes an Unreachable reply rather than an exception.
        var down = await Over((_, _) => throw new HttpRequestException("bağlantı reddedildi")).ActivateAsync(null!, default);
        Assert.Equal((ReplyKind.Unreachable, "Lisans sunucusuna ulaşılamadı."), (down.Kind, down.Message));
        // A TaskCanceledException with no caller cancellation, as an HttpClient timeout raises, is
        // also treated as Unreachable.
        var timedOut = await Over((_, _) => throw new TaskCanceledException("zaman aşımı")).ValidateAsync(null!, default);
        Assert.Equal(ReplyKind.Unreachable, timedOut.Kind);

        using var cts = new CancellationTokenSource();
        // The handler cancels the caller's own token and then throws, so the cancellation counts
        // as requested by the caller and must propagate.
        var server = Over((_, ct) => { cts.Cancel(); ct.ThrowIfCancellationRequested(); return new(HttpStatusCode.OK); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => server.ChallengeAsync(cts.Token));
    }
}
