using System.IO;
using System.Text.Json;

namespace BrivoVia;

/// <summary>Kullanıcı tercihleri: uygulama klasöründeki prefs.json; dosya yoksa ya da okunamazsa varsayılanlar geçerlidir.</summary>
public sealed class Prefs
{
    /// <summary>Kaldırılabilir tehditler tarama sonunda kendiliğinden işaretlenir (silme yine onay ister).</summary>
    public bool AutoSelectThreats { get; init; } = true;

    /// <summary>Aynı APK özeti için önceki analiz sonucu yeniden kullanılır.</summary>
    public bool UseAnalysisCache { get; init; } = true;

    static string FilePath => Path.Combine(SetupKit.ToolsRoot, "prefs.json");

    public static Prefs Get()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<Prefs>(File.ReadAllText(FilePath)) ?? new() : new();
        }
        catch (Exception) { return new(); }
    }
}
