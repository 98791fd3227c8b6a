using System.IO;

namespace BrivoVia;

/// <summary>Programın bu bilgisayardaki kalıcı durumu: ilk kurulumun başarıyla bittiği, uygulama klasöründe bir işaret dosyasıyla tutulur.</summary>
internal static class ServiceStore
{
    static string SetupMarker => Path.Combine(SetupKit.ToolsRoot, "setup.done");

    public static bool SetupComplete => File.Exists(SetupMarker);

    public static void MarkSetupDone()
    {
        Directory.CreateDirectory(SetupKit.ToolsRoot);
        File.WriteAllText(SetupMarker, DateTime.Now.ToString("O"));
    }
}
