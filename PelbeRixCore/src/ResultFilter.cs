namespace PelbeRix.Core;

/// <summary>The keys of the result filter chips.</summary>
public static class ResultFilter
{
    public const string All = "all";
    public const string Threat = "threat";
    public const string Review = "review";
    public const string Clean = "clean";
    public const string Unchecked = "unchecked";
    public const string Policy = "policy";
    public const string Pua = "pua";

    private static readonly HashSet<string> Keys = [All, Threat, Review, Clean, Unchecked, Policy, Pua];

    /// <summary>The canonical chip key (trimmed, lower case); null or an unknown key gives "all".</summary>
    public static string Normalize(string? key)
    {
        var normalized = key?.Trim().ToLowerInvariant();
        return normalized != null && Keys.Contains(normalized) ? normalized : All;
    }
}
