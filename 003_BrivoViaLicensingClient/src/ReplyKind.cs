namespace BrivoVia.Licensing.Client;

/// <summary>
/// Sunucu cevabi, ulasilabildi mi yoksa ulasilip de reddedildi mi?
/// </summary>
public enum ReplyKind
{
    /// <summary>
    /// Order is member values 0, 1, 2; default(ReplyKind) is Ok.
    /// </summary>
    Ok,
    Rejected,
    /// <summary>
    /// Transport failure, distinct from Rejected; RefreshAsync treats it as transient and keeps the
    /// local verdict.
    /// </summary>
    Unreachable,
}
