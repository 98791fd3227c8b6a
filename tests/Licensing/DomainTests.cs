/*
 * Tests the licence domain rules against a fixed Now. It covers licence code normalization and
 * hashing, new-licence creation, evaluation and refusal codes, device limits, extension and day
 * counting, labels, signed licence documents, device proofs and TOTP codes. Every test makes
 * static calls on values built in place through the Licence helper and the Docs keys, so each
 * assertion traces a single rule.
 */
using System.Text;
using BrivoVia.Licensing.Domain;

namespace Security.Tests.Licensing;

public class DomainTests
{
    static readonly DateTimeOffset Now = new(2026, 5, 10, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Defaults to an active licence that ends 10 days after Now with one device allowed; days may
    /// be negative or fractional.
    /// </summary>
    static License Licence(LicenseStatus status = LicenseStatus.Active, double days = 10, int limit = 1) =>
        new() { Status = status, ExpiresAt = Now.AddDays(days), DeviceLimit = limit };

    [Fact]
    public void Generated_code_normalizes_in_every_spelling_to_one_hash_and_hint()
    {
        var code = LicenseCode.Generate();
        // The body is the code after its prefix with the group dashes removed, and every spelling
        // below must normalize to it.
        var body = code["TORDEREX-".Length..].Replace("-", "");
        Assert.Equal(body, LicenseCode.Normalize(code));
        // The spellings are: lower case, the bare body, lower-case groups of four joined by spaces
        // with a leading space, and the prefix followed by a space.
        foreach (var spelling in new[] { code.ToLowerInvariant(), body, " " + string.Join(' ', body.Chunk(4).Select(c => new string(c))).ToLowerInvariant(), "torderex " + body })
        {
            Assert.Equal(body, LicenseCode.Normalize(spelling));
            Assert.Equal(LicenseCode.Hash(code), LicenseCode.Hash(spelling));
        }
        // The hash is 64 lowercase hex characters, and the hint is the body's last four
        // characters.
        Assert.Matches("^[0-9a-f]{64}$", LicenseCode.Hash(code));
        Assert.Equal(body[^4..], LicenseCode.Hint(code));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("   ")]
    [InlineData("ABCD-EFGH-JKLM-NPQ")]        // 15 characters
    [InlineData("ABCD-EFGH-JKLM-NPQRS")]      // 17 characters
    [InlineData("ABCD-EFGH-JKLM-NPQ0")]       // 0 is not in the alphabet
    [InlineData("ABCD-EFGH-JKLM-NPQO")]       // nor O
    [InlineData("TORDEREX-ABCD-EFGH-JKLM")]   // prefix with a short body
    [InlineData("SARABCDEFGHJKLMNPQR")]       // another prefix
    public void Codes_of_other_characters_or_lengths_do_not_normalize(string? input)
    {
        // Bad input makes both calls return null rather than throw.
        Assert.Null(LicenseCode.Normalize(input));
        Assert.Null(LicenseCode.Hash(input));
    }

    [Fact]
    public void New_licence_copies_the_plan_and_its_document_ends_with_it()
    {
        var plan = new Plan { Id = Guid.NewGuid(), DurationDays = 365 };
        var licence = LicenseRules.NewLicense(Guid.NewGuid(), plan, "hash", "WXYZ", Now);
        // A 365-day plan yields an expiry 365 days after Now, one device and the plan's id.
        Assert.Equal((LicenseStatus.Active, Now.AddDays(365), 1, plan.Id), (licence.Status, licence.ExpiresAt, licence.DeviceLimit, licence.PlanId));
        Assert.Equal(EffectiveLicenseState.Active, LicenseRules.Evaluate(licence, Now));
        Assert.Equal(365, LicenseRules.DaysLeft(licence, Now));
        // Far from the end, a document lasts the offline tolerance from now. Three hours before
        // the end, it expires with the licence instead, so the licence end caps it.
        Assert.Equal(Now + LicenseRules.OfflineTolerance, LicenseRules.DocumentExpiry(licence, Now));
        Assert.Equal(licence.ExpiresAt, LicenseRules.DocumentExpiry(licence, licence.ExpiresAt.AddHours(-3)));
    }

    [Theory]
    [InlineData(LicenseStatus.Active, 0, EffectiveLicenseState.Expired, "license_expired")]     // the end is exclusive
    [InlineData(LicenseStatus.Active, -5, EffectiveLicenseState.Expired, "license_expired")]
    [InlineData(LicenseStatus.Suspended, -5, EffectiveLicenseState.Suspended, "license_suspended")]
    [InlineData(LicenseStatus.Revoked, 5, EffectiveLicenseState.Revoked, "license_revoked")]
    public void Unusable_licences_are_refused_with_their_code(LicenseStatus status, double days, EffectiveLicenseState state, string code)
    {
        // A suspended licence that also ended five days ago reports Suspended, so status is
        // checked before the date.
        var licence = Licence(status, days);
        Assert.Equal(state, LicenseRules.Evaluate(licence, Now));
        Assert.Equal(code, Assert.Throws<LicenseRuleException>(() => LicenseRules.EnsureUsable(licence, Now)).Code);
        // Activating a device is refused with the same code even when no devices are in use.
        Assert.Equal(code, Assert.Throws<LicenseRuleException>(() => LicenseRules.EnsureCanActivateDevice(licence, 0, Now)).Code);
    }

    [Fact]
    public void Missing_licence_and_full_device_limit_are_refused()
    {
        Assert.Equal(EffectiveLicenseState.None, LicenseRules.Evaluate(null, Now));
        Assert.Equal("license_not_found", Assert.Throws<LicenseRuleException>(() => LicenseRules.EnsureUsable(null!, Now)).Code);
        // With a limit of 2, one active device passes and two are refused as device_limit.
        LicenseRules.EnsureCanActivateDevice(Licence(limit: 2), 1, Now);
        Assert.Equal("device_limit", Assert.Throws<LicenseRuleException>(() => LicenseRules.EnsureCanActivateDevice(Licence(limit: 2), 2, Now)).Code);
    }

    [Fact]
    public void Extension_counts_from_the_end_or_from_now_and_only_for_active_licences()
    {
        // Ten days left plus 30 gives Now + 40, counted from the end. A licence that ended seven
        // days ago plus 30 gives Now + 30, counted from now.
        Assert.Equal(Now.AddDays(40), LicenseRules.ExtendedExpiry(Licence(days: 10), 30, Now));
        Assert.Equal(Now.AddDays(30), LicenseRules.ExtendedExpiry(Licence(days: -7), 30, Now));
        // Zero days is refused as invalid_days, even for an active licence.
        Assert.Equal("invalid_days", Assert.Throws<LicenseRuleException>(() => LicenseRules.ExtendedExpiry(Licence(), 0, Now)).Code);
        Assert.Equal("license_not_active", Assert.Throws<LicenseRuleException>(() => LicenseRules.ExtendedExpiry(Licence(LicenseStatus.Suspended), 30, Now)).Code);
    }

    [Fact]
    public void Days_left_round_up_and_labels_name_lifetime()
    {
        // 1.2 days left rounds up to 2, and a past end gives 0 rather than a negative count.
        Assert.Equal(2, LicenseRules.DaysLeft(Licence(days: 1.2), Now));
        Assert.Equal(0, LicenseRules.DaysLeft(Licence(days: -1), Now));
        // A far-future end is labelled as lifetime; other ends print as day.month.year.
        Assert.Equal("Ömür boyu", LicenseRules.ExpiryLabel(new DateTimeOffset(2100, 1, 1, 0, 0, 0, TimeSpan.Zero)));
        Assert.Equal("10.05.2026", LicenseRules.ExpiryLabel(Now));
        // 90 days is labelled in months, 365 as one year, LifetimeDays as lifetime and 30 in days.
        Assert.Equal(["3 Ay", "1 Yıl", "Ömür boyu", "30 gün"], new[] { 90, 365, LicenseRules.LifetimeDays, 30 }.Select(LicenseRules.DurationLabel));
    }

    [Fact]
    public void Signed_document_verifies_only_unaltered_and_under_its_own_key()
    {
        var payload = Docs.Payload(Docs.TestPublicKey, Guid.NewGuid(), Guid.NewGuid(), Now);
        var signed = LicenseDocument.Sign(payload, Docs.TestKey);
        // Verify returns the payload, equal field by field to what was signed.
        Assert.Equivalent(payload, LicenseDocument.Verify(signed, Docs.TestPublicKey), strict: true);

        // Each line from here changes one thing and Verify returns null: the verifying key, the
        // payload text, the outer key id, the signature encoding, the document version, the
        // payload's own key id and finally a three-byte key.
        Assert.Null(LicenseDocument.Verify(signed, SigningKeys.PublicKeyOf(Docs.OtherKey)));
        Assert.Null(LicenseDocument.Verify(signed with { Payload = signed.Payload.Replace("yillik", "omurluk") }, Docs.TestPublicKey));
        Assert.Null(LicenseDocument.Verify(signed with { KeyId = "0000000000000000" }, Docs.TestPublicKey));
        Assert.Null(LicenseDocument.Verify(signed with { Signature = "not base64!" }, Docs.TestPublicKey));
        // Version 1 is refused even though its signature is valid and from the right key.
        Assert.Null(LicenseDocument.Verify(LicenseDocument.Sign(payload with { DocumentVersion = 1 }, Docs.TestKey), Docs.TestPublicKey));
        Assert.Null(LicenseDocument.Verify(LicenseDocument.Sign(payload with { KeyId = "0000000000000000" }, Docs.TestKey), Docs.TestPublicKey));
        Assert.Null(LicenseDocument.Verify(signed, [1, 2, 3]));
    }

    [Fact]
    public void Device_proof_binds_key_challenge_and_nonce()
    {
        var raw = SigningKeys.GeneratePrivateKey();
        using var key = SigningKeys.ImportPrivateKey(raw);
        var pub = SigningKeys.PublicKeyOf(key);
        var (id, nonce) = (Guid.NewGuid(), Encoding.ASCII.GetBytes("nonce-1"));
        // The proof signs the challenge id together with the nonce, so changing either one breaks
        // it below.
        var proof = DeviceProof.Sign(key, id, nonce);

        Assert.True(DeviceProof.IsValidPublicKey(pub) && DeviceProof.Verify(pub, id, nonce, proof));
        Assert.False(DeviceProof.Verify(pub, Guid.NewGuid(), nonce, proof));
        Assert.False(DeviceProof.Verify(pub, id, Encoding.ASCII.GetBytes("nonce-2"), proof));
        Assert.False(DeviceProof.Verify(SigningKeys.PublicKeyOf(Docs.OtherKey), id, nonce, proof));
        // A 31-byte key is one byte short, and it fails both verification and the key check.
        Assert.False(DeviceProof.Verify(pub[..31], id, nonce, proof));
        Assert.False(DeviceProof.IsValidPublicKey(pub[..31]));
        Assert.Matches("^[0-9a-f]{16}$", SigningKeys.KeyIdOf(pub));
        // The device key id is 64 characters long and begins with the 16-character key id.
        Assert.StartsWith(SigningKeys.KeyIdOf(pub), SigningKeys.DeviceKeyIdOf(pub));
        Assert.Equal(64, SigningKeys.DeviceKeyIdOf(pub).Length);
        // The imported private key does not allow exporting its raw form.
        Assert.ThrowsAny<InvalidOperationException>(() => key.Export(NSec.Cryptography.KeyBlobFormat.RawPrivateKey));
    }

    // RFC 6238 secret "12345678901234567890".
    const string RfcSecret = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ";

    [Fact]
    public void Totp_codes_follow_rfc_6238_and_are_accepted_once_within_one_step()
    {
        // Steps are 30-second periods of Unix time, so 59 seconds falls in step 1.
        Assert.Equal("287082", Totp.CodeAt(RfcSecret, Totp.StepAt(DateTimeOffset.FromUnixTimeSeconds(59))));
        Assert.Equal("081804", Totp.CodeAt(RfcSecret, Totp.StepAt(DateTimeOffset.FromUnixTimeSeconds(1111111109))));

        var secret = Totp.NewSecret();
        Assert.True(Totp.IsRawBase32Secret(secret));
        // IsRawBase32Secret accepts only the upper-case form, yet Verify below accepts the
        // lower-case secret.
        Assert.False(Totp.IsRawBase32Secret(secret.ToLowerInvariant()));
        var step = Totp.StepAt(Now);
        // Verify returns the step whose code matched; passing 0 as the last used step lets any
        // step through.
        Assert.Equal(step, Totp.Verify(secret, Totp.CodeAt(secret, step), Now, 0));
        Assert.Equal(step - 1, Totp.Verify(secret.ToLowerInvariant(), Totp.CodeAt(secret, step - 1), Now, 0));
        Assert.Equal(step + 1, Totp.Verify(secret, Totp.CodeAt(secret, step + 1), Now, 0));
        // A code two steps ahead is outside the one-step window.
        Assert.Null(Totp.Verify(secret, Totp.CodeAt(secret, step + 2), Now, 0));
        // Passing the matched step as the last one used refuses the same code a second time.
        Assert.Null(Totp.Verify(secret, Totp.CodeAt(secret, step), Now, step));   // replay
        // The label is issuer:account with the space and the @ percent-encoded, followed by the
        // secret, the issuer, six digits and a 30-second period.
        Assert.Equal("otpauth://totp/Brivo%20Via:a%40b.com?secret=" + secret + "&issuer=Brivo%20Via&digits=6&period=30",
            Totp.ProvisioningUri("Brivo Via", "a@b.com", secret));
    }

    /// <summary>
    /// Too short, too long, a letter, and Arabic-Indic digits all give null; only six ASCII digits
    /// count.
    /// </summary>
    [Theory]
    [InlineData("12345")]
    [InlineData("1234567")]
    [InlineData("12a456")]
    [InlineData("١٢٣٤٥٦")]
    public void Totp_refuses_anything_but_six_ascii_digits(string code) =>
        Assert.Null(Totp.Verify(RfcSecret, code, Now, 0));
}
