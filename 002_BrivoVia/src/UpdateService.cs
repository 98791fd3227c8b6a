namespace BrivoVia.Updates;

/// <summary>Güncelleme hizmeti: çalışan sürüm.</summary>
public static class UpdateService
{
    public static string Current => Theme.Version;
}
