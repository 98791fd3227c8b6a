/*
 * Stores the signed license document together with two timestamps, under snake_case JSON names.
 */
using System.Text.Json.Serialization;

namespace BrivoVia.Licensing.Client;

/// <summary>Imzali lisans belgesi olarak cache edilen sey.</summary>
public sealed record LicenseCache(
    [property: JsonPropertyName("document")] BrivoVia.Licensing.Domain.SignedLicenseDocument Document,
    [property: JsonPropertyName("high_water_mark")] DateTimeOffset HighWaterMark,
    [property: JsonPropertyName("min_server_time")] DateTimeOffset MinServerTime)
{
    /// <summary>
    /// Document is null here despite its non-nullable type. Both timestamps start at
    /// DateTimeOffset.MinValue.
    /// </summary>
    public static readonly LicenseCache Empty = new(null!, DateTimeOffset.MinValue, DateTimeOffset.MinValue);
}
