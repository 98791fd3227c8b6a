using System.Text.Json;

namespace PelbeRix.Core.Security;

/// <summary>
/// What the analysis of each APK found (the engine's report), kept in <c>folder</c> as one JSON file
/// per APK SHA-256, so the same APK is not pulled and analysed again.
/// </summary>
public sealed class ApkAnalysisCache(string folder)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The report stored for this digest; null when there is none or it cannot be read.</summary>
    public T? TryGet<T>(string sha256) where T : class
    {
        var path = PathOf(sha256);
        if (path is null || !File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            return null;
        }
    }

    public void Put<T>(string sha256, T report)
    {
        var path = PathOf(sha256);
        if (path is null) return;
        Directory.CreateDirectory(folder);
        File.WriteAllText(path, JsonSerializer.Serialize(report, Json));
    }

    private string? PathOf(string sha256)
    {
        var digest = ApkDigest.First(sha256);
        return digest.Length == 0 ? null : Path.Combine(folder, digest + ".json");
    }
}
