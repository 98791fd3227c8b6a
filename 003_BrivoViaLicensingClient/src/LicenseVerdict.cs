using BrivoVia.Licensing.Domain;

namespace BrivoVia.Licensing.Client;

/// <summary>The entitlement decision the host gates on, with a one-line reason in <see cref="Message"/>.</summary>
public sealed record LicenseVerdict(
    bool Allowed,
    string Code,
    string Message,
    LicenseDocumentPayload? Document,
    bool Online)
{
    /// <summary>True only when the license is valid and includes <paramref name="feature"/>.</summary>
    public bool Allows(string feature) => Allowed && Document?.Features?.Contains(feature) == true;

    /// <summary>
    /// A denial never carries a document, so Allows returns false for every feature.
    /// </summary>
    internal static LicenseVerdict Deny(string code, string message, bool online = false) =>
        new(false, code, message, null, online);
}
