// Plain stand-in for the BrivoVia scan engine (no engine package can be had): its per-APK report,
// with the members its callers read.
namespace PelbeRix.Scan.Core.BrivoVia;

public sealed class CorrelationReport
{
    public required string PackageName { get; init; }

    /// <summary>SHA-256 of the analysed APK, lower-case hex.</summary>
    public string? Sha256 { get; init; }

    public string? CertificateSha256 { get; init; }

    public string? CertificateSha1 { get; init; }

    public bool Detection { get; init; }

    public string Category { get; init; } = "";

    public string Summary { get; init; } = "";

    public IReadOnlyList<CorrelationSignal> Signals { get; init; } = [];

    /// <summary>What the analysis could not cover; each entry is shown as an analysis gap.</summary>
    public IReadOnlyList<string> AnalysisLimits { get; init; } = [];
}

public sealed record CorrelationSignal(string Id, string Family, string Detail);
