// Plain stand-in for the BrivoVia scan engine (no engine package can be had): the one analysis mode
// its callers ask for.
namespace PelbeRix.Scan.Core.BrivoVia;

public enum AnalysisOptions
{
    /// <summary>Analysis without network access.</summary>
    Offline,
}
