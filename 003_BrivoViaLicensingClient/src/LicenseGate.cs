namespace BrivoVia.Licensing.Client;

/// <summary>
/// Process-wide entry point for feature checks. The host constructs one <see cref="LicenseClient"/> and installs
/// it here before doing any work; gated operations then ask <see cref="Allows"/>.
/// </summary>
public static class LicenseGate
{
    private static LicenseClient? _client;

    /// <summary>Install the host's client. Must be called exactly once, before any work that is gated.</summary>
    public static void Install(LicenseClient client)
    {
        // Atomic compare-and-swap: only the first install succeeds, even when installs race.
        if (Interlocked.CompareExchange(ref _client, client, null) is not null)
        {
            throw new InvalidOperationException("License gate is already installed.");
        }
    }

    /// <summary>
    /// Whether <paramref name="feature"/> is entitled right now, with a one-line Turkish reason to surface on a
    /// refusal. Denies when no client has been installed, so an app that forgets the call fails closed.
    /// </summary>
    public static bool Allows(string feature, out string reason)
    {
        // Volatile read pairs with the interlocked install so a client installed on another thread
        // is seen.
        var client = Volatile.Read(ref _client);
        if (client is null)
        {
            reason = "Lisans doğrulanmadı.";
            return false;
        }

        var verdict = client.Evaluate();
        if (verdict.Allows(feature))
        {
            reason = "";
            return true;
        }

        // A valid license without this feature gets its own reason instead of the verdict's
        // generic valid message.
        reason = verdict.Allowed ? "Bu lisans bu işlemi kapsamıyor." : verdict.Message;
        return false;
    }

    /// <summary>Tear the installed client down, letting tests install a fresh one. Not for production use.</summary>
    internal static void ResetForTests() => Volatile.Write(ref _client, null);
}
