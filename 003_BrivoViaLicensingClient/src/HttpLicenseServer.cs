/*
 * Sends each of the three licensing calls as a POST to its own relative path through one shared
 * helper, and turns every HTTP outcome into a ServerReply instead of an exception. A success body
 * is read as JSON into the reply type. Status 5xx and 429 become Unreachable, and any other
 * failure status becomes Rejected, carrying the error code and message from the body when that
 * body can be parsed.
 */
using BrivoVia.Licensing.Domain;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrivoVia.Licensing.Client;

/// <summary>
/// ILicenseServer'in gercek HTTP yuzu. Nesneyi disaridan alir: <c>HttpClient</c> yasam dongusu
/// baskasina aittir. Tasima basarisizligi firlatilmaz -
/// <see cref="ServerReply{T}.Unreachable"/> olur.
/// </summary>
public sealed class HttpLicenseServer(HttpClient http) : ILicenseServer
{
    public Task<ServerReply<ChallengeReply>> ChallengeAsync(CancellationToken ct) =>
        SendAsync<ChallengeReply>("api/licenses/challenge", null, ct);

    public Task<ServerReply<DocumentReply>> ActivateAsync(ActivationBody body, CancellationToken ct) =>
        SendAsync<DocumentReply>("api/licenses/activate", body, ct);

    public Task<ServerReply<DocumentReply>> ValidateAsync(ValidationBody body, CancellationToken ct) =>
        SendAsync<DocumentReply>("api/licenses/validate", body, ct);

    private async Task<ServerReply<T>> SendAsync<T>(string path, object? body, CancellationToken ct)
    {
        try
        {
            // The challenge call sends no body. Activate and validate serialize their record as
            // JSON, using the property names set by its attributes.
            using var response = body is null
                ? await http.PostAsync(path, content: null, ct)
                : await http.PostAsJsonAsync(path, body, ct);

            if (response.IsSuccessStatusCode)
            {
                var value = await response.Content.ReadFromJsonAsync<T>(ct);
                // A literal JSON null deserializes to null, so it counts as Unreachable. This way
                // an Ok reply always carries a value.
                return value is null
                    ? ServerReply<T>.Unreachable("Sunucu yanıtı okunamadı.")
                    : ServerReply<T>.Ok(value);
            }

            // Ağ geçidi/kota, sunucunun karar verdiği bir retcode değil - altyapı. Diğer 4xx
            // ise {"error","message"} taşıyan gerçek bir ret.
            if ((int)response.StatusCode >= 500 || response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            {
                return ServerReply<T>.Unreachable("Lisans sunucusu şu an yanıt vermiyor.");
            }

            // If the body does not parse, for example a 404 with a non-JSON body, the result is
            // Rejected("rejected", generic message).
            var error = await ReadErrorAsync(response, ct);
            return ServerReply<T>.Rejected(
                error?.Error ?? "rejected",
                error?.Message ?? "Lisans sunucusu isteği reddetti.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            // Baglanti yok, DNS yok, TLS yok, zaman asimi. Iptal bize aitse yeniden at.
            if (ct.IsCancellationRequested)
            {
                // A bare throw rethrows the caller's own cancellation unchanged. A timeout leaves
                // the token uncancelled and falls through to Unreachable.
                throw;
            }
            return ServerReply<T>.Unreachable("Lisans sunucusuna ulaşılamadı.");
        }
    }

    private sealed record ErrorBody(
        [property: JsonPropertyName("error")] string Error,
        [property: JsonPropertyName("message")] string Message);

    private static async Task<ErrorBody?> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<ErrorBody>(ct);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null; // beklenen sekil degil - genel ret kullanilir
        }
    }
}
