using System.Text.Json.Serialization;

namespace BrivoVia.Licensing.Client;

/// <summary>
/// Cihazin saklanan kimligi: ozel anahtar ve, sunucuya kaydolduktan sonra,
/// sunucunun verdigi <c>device_id</c>.
/// </summary>
public sealed record DeviceIdentity(
    [property: JsonPropertyName("private_key")] byte[] PrivateKey,
    [property: JsonPropertyName("device_id")] Guid? DeviceId);
