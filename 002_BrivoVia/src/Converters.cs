using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using PelbeRix.Core.Detection;
using PelbeRix.Core.Security;

namespace BrivoVia;

// Ana pencerenin bağlama dönüştürücüleri. Hepsi tek yönlüdür: geri dönüşümde kaynağa bir şey yazılmaz.

/// <summary>true → görünür, diğer her değer → gizli.</summary>
public sealed class BoolVisibility : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Boş ya da yalnız boşluk olan metin → gizli.</summary>
public sealed class TextVisibility : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        string.IsNullOrWhiteSpace(value?.ToString()) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Bağlanan değerlerin hepsi true ise görünür.</summary>
public sealed class AllTrueVisibility : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
        values.All(value => value is true) ? Visibility.Visible : Visibility.Collapsed;

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        targetTypes.Select(_ => Binding.DoNothing).ToArray();
}

/// <summary>Ton adı → fırça: "text" ve "muted" yazı renkleri; ok/info/warn/bad ve diğerleri Theme.ToneColor ile.</summary>
public sealed class ToneBrush : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => (value as string ?? "") switch
    {
        "text" => Theme.Text,
        "muted" => Theme.Muted,
        var tone => new SolidColorBrush(Theme.ToneColor(tone)),
    };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Günlük kanalı → kanal etiketinin mürekkep rengi.</summary>
public sealed class ChannelBrush : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => (value as string) switch
    {
        "Usb" => Theme.UsbInk,
        "Tarama" => Theme.ScanInk,
        "Analiz" => Theme.AnalizInk,
        "Runtime" => Theme.DeviceInk,
        "Sonuç" => Theme.SonucInk,
        "Karar" => Theme.OnayInk,
        _ => Theme.Muted,
    };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Kurucuya verilen metni, bağlanan değerden bağımsız olarak verir.</summary>
public sealed class ConstantText(string text) : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => text;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Bildirim kaynağının adresi → gösterilen alan adı.</summary>
public sealed class HostText : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        DeviceAudit.Host(value as string ?? "");

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Bildirim kaynağı → simge ve yöntem satırı rengi: bildirim gönderebilen reklam sitesi tehdit rengiyle, diğerleri soluk.</summary>
public sealed class SiteBrush : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is PushSite { Spam: true, Active: true } ? Theme.ThreatText : Theme.Muted;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Bildirim kaynağı → simge zemininin tonu.</summary>
public sealed class SiteTint : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is PushSite { Spam: true, Active: true } ? Theme.ThreatPill : Theme.Ghost;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Bildirim kaynağı → alan adının altındaki yöntem satırı: hangi tarayıcıdan ve bildirim durumu.</summary>
public sealed class SiteText : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is PushSite site
        ? VirusViewModel.BrowserName(site.Browser) + " · " + (site switch
        {
            { Spam: true, Active: true } => "reklam bildirimi gönderebiliyor",
            { Spam: true } => "reklam sitesi, bildirimleri kapalı",
            _ => "bildirim izni var",
        })
        : "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Cihaz bilgisi satırının durumu → değerin rengi.</summary>
public sealed class InfoTone : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value switch
    {
        DeviceInfoState.Missing => Theme.Muted,
        DeviceInfoState.Warn => Theme.Amber,
        DeviceInfoState.Bad => Theme.ThreatText,
        _ => Theme.Text,
    };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
