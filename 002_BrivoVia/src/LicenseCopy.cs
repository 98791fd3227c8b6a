namespace BrivoVia;

/// <summary>Kurulumun "Kısa ve net kurallar" sayfasındaki kullanım koşulları.</summary>
internal static class LicenseCopy
{
    public static IReadOnlyList<(string Title, string Body)> Points { get; } =
    [
        ("Tarama izinle yapılır", "Telefon yalnızca sahibinin izniyle ve telefonda onaylanan USB hata ayıklama bağlantısıyla taranır."),
        ("Silme onayla olur", "Hiçbir uygulama, dosya ya da ayar siz onaylamadan silinmez veya değiştirilmez."),
        ("Sonuçlar bir değerlendirmedir", "Puan ve cihaz bilgileri bilgi amaçlıdır; kaldırma kararı yalnızca uygulamanın kendi kanıtına dayanır."),
        ("Lisanslı kullanım", "Program geçerli bir lisansla ve lisansın izin verdiği cihaz sayısında kullanılır."),
    ];
}
