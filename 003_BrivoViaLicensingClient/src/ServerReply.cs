namespace BrivoVia.Licensing.Client;

/// <summary>
/// Sunucu cevabi, ulasilabildi mi/ulasildi da sunucu reddetti mi diye ayrilmis.
/// <para><see cref="Rejected"/> sunucu konusuyor demek - istegi aldi ve
/// "gecersiz/iptal edilmis" dedi. <see cref="Unreachable"/> ag dustu: kimlik hakkinda hicbir sey
/// soylenemez.</para>
/// </summary>
public sealed record ServerReply<T>(
    ReplyKind Kind,
    T? Value,
    string Code,
    string Message)
{
    /// <summary>
    /// Success always carries the fixed code "ok" and an empty message, so callers can test Kind
    /// alone.
    /// </summary>
    public static ServerReply<T> Ok(T value) =>
        new(ReplyKind.Ok, value, "ok", "");

    /// <summary>
    /// Value stays default on rejection; read Code and Message, which come from the server or a
    /// generic fallback.
    /// </summary>
    public static ServerReply<T> Rejected(string code, string message) =>
        new(ReplyKind.Rejected, default, code, message);

    /// <summary>
    /// The code is always "server_unreachable"; nothing here says anything about the licence
    /// itself.
    /// </summary>
    public static ServerReply<T> Unreachable(string message) =>
        new(ReplyKind.Unreachable, default, "server_unreachable", message);
}
