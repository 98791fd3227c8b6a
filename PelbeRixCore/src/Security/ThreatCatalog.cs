using System.Text.Json;

namespace PelbeRix.Core.Security;

/// <summary>What a catalogue entry matched on, weakest first.</summary>
public enum ThreatMatchBasis
{
    Name,
    ApkPath,
    Certificate,
    Sha256,
}

/// <summary>
/// One catalogue record. Type is MALWARE, SPYWARE, DROPPER, ADWARE, PUA or POLICY (a preinstalled
/// package listed as product policy).
/// </summary>
public sealed class ThreatEntry
{
    public string Id { get; init; } = "";
    public string Type { get; init; } = "";
    public string Title { get; init; } = "";
    public string? Package { get; init; }
    /// <summary>A path fragment the APK path contains.</summary>
    public string? ApkPath { get; init; }
    public IReadOnlyList<string> Sha256 { get; init; } = [];
    public IReadOnlyList<string> Certificates { get; init; } = [];
    /// <summary>Added from a technician's report, not from an independent detection.</summary>
    public bool TechnicianReported { get; init; }

    internal ThreatCategory Category => Type switch
    {
        "MALWARE" => ThreatCategory.Malware,
        "SPYWARE" => ThreatCategory.Spyware,
        "DROPPER" => ThreatCategory.Dropper,
        "ADWARE" => ThreatCategory.Adware,
        "PUA" => ThreatCategory.Pua,
        "POLICY" => ThreatCategory.Policy,
        _ => ThreatCategory.Suspicious,
    };
}

public sealed class ThreatMatch(ThreatEntry entry, ThreatMatchBasis basis)
{
    public ThreatEntry Entry { get; } = entry;
    public ThreatMatchBasis Basis { get; } = basis;

    internal Evidence ToEvidence(string version)
    {
        var on = Basis switch
        {
            ThreatMatchBasis.Sha256 => "APK SHA-256",
            ThreatMatchBasis.Certificate => "imza sertifikası",
            ThreatMatchBasis.ApkPath => "APK yolu",
            _ => "paket adı",
        };
        // A digest or certificate names the APK itself; a name or path can be reused.
        var strength = Basis is ThreatMatchBasis.Sha256 or ThreatMatchBasis.Certificate && !Entry.TechnicianReported
            ? EvidenceStrength.Definitive
            : EvidenceStrength.Strong;
        return new Evidence("SV-CAT-" + Basis.ToString().ToUpperInvariant(), version,
            Entry.TechnicianReported ? EvidenceKind.TechnicianReport : EvidenceKind.CatalogMatch, strength,
            (Entry.TechnicianReported ? "Teknisyen kaydı · " : "Tehdit kataloğu · ") + on,
            Entry.Title, $"Katalog {version} kaydı {Entry.Id} ({Entry.Type}) ile {on} eşleşti.", 100, Entry.Category);
    }
}

/// <summary>The threat catalogue shipped with PelbeRix.Core (threat-catalog.json).</summary>
public sealed class ThreatCatalog
{
    private static readonly Lazy<ThreatCatalog> Shipped = new(() =>
    {
        using var stream = typeof(ThreatCatalog).Assembly.GetManifestResourceStream("PelbeRix.Core.Security.threat-catalog.json")
            ?? throw new InvalidOperationException("Tehdit kataloğu derlemede yok.");
        return new ThreatCatalog(JsonSerializer.Deserialize<CatalogFile>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web))!);
    });

    private readonly IReadOnlyList<ThreatEntry> _entries;

    private ThreatCatalog(CatalogFile file)
    {
        Version = file.Version;
        _entries = file.Entries;
    }

    public static ThreatCatalog Current => Shipped.Value;

    /// <summary>The rule set, followed by one "+source" per extra intelligence source.</summary>
    public string Version { get; }

    public int Count => _entries.Count;

    /// <summary>
    /// The strongest match: APK SHA-256, then signing certificate, then APK path, then package name.
    /// </summary>
    public ThreatMatch? FindMatch(string packageName, string? apkPath, string? certificateSha256, string? sha256)
    {
        var hash = Hex(sha256);
        var certificate = Hex(certificateSha256);
        ThreatMatch? best = null;
        foreach (var entry in _entries)
        {
            ThreatMatchBasis? basis =
                hash.Length > 0 && entry.Sha256.Any(item => Hex(item) == hash) ? ThreatMatchBasis.Sha256
                : certificate.Length > 0 && entry.Certificates.Any(item => Hex(item) == certificate) ? ThreatMatchBasis.Certificate
                : !string.IsNullOrEmpty(entry.ApkPath) && apkPath?.Contains(entry.ApkPath, StringComparison.Ordinal) == true ? ThreatMatchBasis.ApkPath
                : entry.Package == packageName ? ThreatMatchBasis.Name
                : null;
            if (basis is { } found && (best is null || found > best.Basis)) best = new ThreatMatch(entry, found);
        }
        return best;
    }

    // Digests compare as lowercase hex without the colons that certificate dumps print.
    private static string Hex(string? value) => (value ?? "").Replace(":", "").Trim().ToLowerInvariant();

    private sealed class CatalogFile
    {
        public string Version { get; init; } = "";
        public List<ThreatEntry> Entries { get; init; } = [];
    }
}
