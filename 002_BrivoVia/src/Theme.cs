/*
 * Supplies the app's shared look: fixed product strings, a palette held both as raw Color values
 * and as frozen SolidColorBrush instances, and factory methods that build Buttons and a ScrollBar
 * style in code. The button factories (Action, Quiet, Plain, Chip) set size, font and colors, then
 * attach a ControlTemplate from HoverTemplate or QuietTemplate. That template binds its Border to
 * the button's Background and Padding and swaps the background on hover. Action, Quiet and Chip
 * bind Command by path name, so they work only under a DataContext that exposes those command
 * properties, plus a CanRun boolean for device-bound buttons. The class holds no mutable state,
 * and every brush is frozen when the type initializes.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace BrivoVia;

/// <summary>
/// Paketin tek görsel dili: "Birincil Siyah + Mavi-Yeşil".
/// Siyah tuval, mavi-yeşil birincil aksiyon, altın ikincil işaret.
/// Durum renkleri AYRI kalır: yeşil her zaman "temiz/sağlıklı",
/// kırmızı her zaman "tehdit" demek. İkisi hiçbir yerde görsel olarak çakışmaz.
/// Marka rengi asla durum rengi sayılmaz.
/// </summary>
public static class Theme
{
    public const string ProductName = "Örnek Bilişim · Virüs Temizleme";
    /// <summary>
    /// As a const, Version is copied into any calling assembly at compile time, so changing it
    /// requires rebuilding those callers too.
    /// </summary>
    public const string Version = "1.3.0";
    public const string Company = "Örnek Bilişim Teknik Servis";

    /// <summary>
    /// Looks for the image in an Assets folder beside the running executable, so Logo() resolves
    /// BaseDirectory\Assets\logo.png. A missing file or any decoding failure yields null, so
    /// callers must handle a null image rather than an exception.
    /// </summary>
    public static ImageSource? Logo(string file = "logo.png")
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", file);
        if (!File.Exists(path)) return null;
        try
        {
            // OnLoad: dosya hemen okunur, kilitli kalmaz; Freeze ile paylaşılabilir olur.
            var source = BitmapFrame.Create(new Uri(path), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // Freezing makes the decoded frame immutable, so one instance can be shared between
            // elements and threads.
            source.Freeze();
            return source;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Keeps R, G and B and replaces only the alpha channel; for example, Alpha(MintColor, 0x40)
    /// gives ARGB 40 2A B8 97, a translucent version of the same hue.
    /// </summary>
    public static Color Alpha(Color color, byte alpha) => Color.FromArgb(alpha, color.R, color.G, color.B);

    /// <summary>
    /// Exact, case-sensitive matches: "ok", "info", "warn" and "bad" pick the status colors.
    /// Anything else, including "OK", an empty string or null, falls through to the discard arm and
    /// returns BrandColor.
    /// </summary>
    public static Color ToneColor(string tone) => tone switch
    {
        "ok" => SuccessColor,
        "info" => InfoColor,
        "warn" => WarnColor,
        "bad" => ErrorColor,
        _ => BrandColor
    };

    /// <summary>
    /// Raw Color values serve code that needs a Color rather than a Brush, such as Alpha and
    /// ToneColor. BgColor, BrandColor, MintColor and SonucInkColor carry the same RGB as the Bg,
    /// Brand, Mint and SonucInk brushes below, so each pair has to be edited together.
    /// </summary>
    public static readonly Color BgColor = Color.FromRgb(0x0C, 0x0F, 0x13);
    public static readonly Color BrandColor = Color.FromRgb(0xE5, 0xB6, 0x3C);
    public static readonly Color MintColor = Color.FromRgb(0x2A, 0xB8, 0x97);
    /// <summary>Yazı için kullanılan, ton alçak yeşil. Ana yeşil daha parlak ve kemiksiz görünür.</summary>
    public static readonly Color SonucInkColor = Color.FromRgb(0x7E, 0xBA, 0x9E);
    /// <summary>
    /// These four are the values ToneColor returns for its known keys; an unknown key gets
    /// BrandColor instead.
    /// </summary>
    public static readonly Color SuccessColor = Color.FromRgb(0x2E, 0xC4, 0x8C);
    public static readonly Color InfoColor = Color.FromRgb(0x40, 0xB0, 0xDC);
    public static readonly Color WarnColor = Color.FromRgb(0xEA, 0xB2, 0x42);
    public static readonly Color ErrorColor = Color.FromRgb(0xEC, 0x60, 0x68);
    public static readonly Color BrandDeepColor = Color.FromRgb(0xC9, 0x92, 0x22);
    public static readonly Color BrandLightColor = Color.FromRgb(0xF6, 0xCE, 0x62);
    public static readonly Color NavyDeepColor = Color.FromRgb(0x08, 0x0C, 0x14);
    public static readonly Color NavyColor = Color.FromRgb(0x0D, 0x13, 0x1F);
    public static readonly Color SurfaceColor = Color.FromRgb(0x13, 0x1A, 0x27);
    public static readonly Color RaisedColor = Color.FromRgb(0x19, 0x22, 0x32);
    public static readonly Color EdgeColor = Color.FromRgb(0x28, 0x33, 0x46);

    // Freeze, çok kullanılan SolidColorBrush'ların her seferinde yeniden yaratılmasını önler.
    static SolidColorBrush Freeze(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush is read-only and usable from any thread, and setting its Color afterwards
        // throws, so a caller that needs a variant must create a new brush.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Static readonly fields initialize in textual order on first use of the class, so each brush
    /// is created once and the same instance is shared by every element that references it.
    /// </summary>
    public static readonly SolidColorBrush Bg = Freeze(Color.FromRgb(0x0C, 0x0F, 0x13));
    public static readonly SolidColorBrush Panel = Freeze(Color.FromRgb(0x13, 0x17, 0x1C));
    public static readonly SolidColorBrush Card = Freeze(Color.FromRgb(0x19, 0x1E, 0x24));
    public static readonly SolidColorBrush Line = Freeze(Color.FromRgb(0x30, 0x38, 0x41));

    /// <summary>
    /// Text is also the foreground that HoverTemplate applies to a button while the mouse is over
    /// it.
    /// </summary>
    public static readonly SolidColorBrush Text = Freeze(Color.FromRgb(0xEB, 0xEF, 0xF3));
    public static readonly SolidColorBrush Label = Freeze(Color.FromRgb(0x9A, 0xA8, 0xB8));
    // Detay/yol rengi
    public static readonly SolidColorBrush Ice = Freeze(Color.FromRgb(0x8E, 0xE0, 0xE6));
    public static readonly SolidColorBrush Time = Freeze(Color.FromRgb(0x5C, 0x6C, 0x7A));
    public static readonly SolidColorBrush Muted = Freeze(Color.FromRgb(0x8B, 0x96, 0xA1));

    // Mavi-yeşil: birincil aksiyon
    public static readonly SolidColorBrush Mint = Freeze(Color.FromRgb(0x2A, 0xB8, 0x97));
    public static readonly SolidColorBrush MintHover = Freeze(Color.FromRgb(0x36, 0xCF, 0xAB));
    // Mavi ikincil eylem
    public static readonly SolidColorBrush Blue = Freeze(Color.FromRgb(0x2F, 0x8B, 0xCD));
    public static readonly SolidColorBrush BlueHover = Freeze(Color.FromRgb(0x3F, 0xA0, 0xE2));
    // Altın ikincil işaret
    public static readonly SolidColorBrush Brand = Freeze(Color.FromRgb(0xE5, 0xB6, 0x3C));
    public static readonly SolidColorBrush BrandHover = Freeze(Color.FromRgb(0xF2, 0xC7, 0x58));
    public static readonly SolidColorBrush BrandInk = Freeze(Color.FromRgb(0x14, 0x10, 0x06));
    public static readonly SolidColorBrush Danger = Freeze(Color.FromRgb(0xC6, 0x46, 0x4E));
    public static readonly SolidColorBrush DangerHover = Freeze(Color.FromRgb(0xDC, 0x54, 0x5D));
    public static readonly SolidColorBrush Ghost = Freeze(Color.FromRgb(0x1F, 0x25, 0x2C));
    public static readonly SolidColorBrush GhostHover = Freeze(Color.FromRgb(0x2A, 0x32, 0x3B));

    public static readonly SolidColorBrush Threat = Freeze(Color.FromRgb(0x2D, 0x19, 0x1D));
    public static readonly SolidColorBrush ThreatText = Freeze(Color.FromRgb(0xEF, 0x70, 0x77));
    public static readonly SolidColorBrush Select = Freeze(Color.FromRgb(0x1F, 0x37, 0x46));
    public static readonly SolidColorBrush Ink = Freeze(Color.FromRgb(0x08, 0x1A, 0x16));
    /// <summary>
    /// Amber has the same RGB as OnayInk below.
    /// </summary>
    public static readonly SolidColorBrush Amber = Freeze(Color.FromRgb(0xDA, 0xA4, 0x44));

    public static readonly SolidColorBrush ReviewBg = Freeze(Color.FromRgb(0x2B, 0x24, 0x17));
    // Rozet zeminleri
    public static readonly SolidColorBrush ThreatPill = Freeze(Color.FromRgb(0x48, 0x1F, 0x25));
    public static readonly SolidColorBrush ReviewPill = Freeze(Color.FromRgb(0x42, 0x34, 0x18));
    // Mavi-Yeşil zemin/çip paleti
    public static readonly SolidColorBrush MintPill = Freeze(Color.FromRgb(0x14, 0x3A, 0x31));
    public static readonly SolidColorBrush MintSurface = Freeze(Color.FromRgb(0x14, 0x26, 0x22));

    // Bölüm mürekkep/zemin çiftleri
    public static readonly SolidColorBrush UsbInk = Freeze(Color.FromRgb(0xD6, 0xB4, 0x60));
    /// <summary>
    /// Each section has a light Ink brush and a dark Wash brush sharing a prefix: Usb, Scan,
    /// Analiz, Sonuc, Onay and Device.
    /// </summary>
    public static readonly SolidColorBrush UsbWash = Freeze(Color.FromRgb(0x2E, 0x24, 0x12));
    public static readonly SolidColorBrush ScanInk = Freeze(Color.FromRgb(0xA8, 0xB4, 0xC0));
    public static readonly SolidColorBrush ScanWash = Freeze(Color.FromRgb(0x20, 0x26, 0x2C));
    public static readonly SolidColorBrush AnalizInk = Freeze(Color.FromRgb(0xD8, 0x96, 0x58));
    public static readonly SolidColorBrush AnalizWash = Freeze(Color.FromRgb(0x2E, 0x20, 0x14));
    public static readonly SolidColorBrush SonucInk = Freeze(Color.FromRgb(0x7E, 0xBA, 0x9E));
    public static readonly SolidColorBrush SonucWash = Freeze(Color.FromRgb(0x12, 0x28, 0x22));
    public static readonly SolidColorBrush OnayInk = Freeze(Color.FromRgb(0xDA, 0xA4, 0x44));
    public static readonly SolidColorBrush OnayWash = Freeze(Color.FromRgb(0x2C, 0x22, 0x10));
    public static readonly SolidColorBrush DeviceInk = Freeze(Color.FromRgb(0x7E, 0xCE, 0xD6));
    public static readonly SolidColorBrush DeviceWash = Freeze(Color.FromRgb(0x12, 0x26, 0x2A));
    public static readonly SolidColorBrush BadEdge = Freeze(Color.FromRgb(0x60, 0x2B, 0x31));
    public static readonly SolidColorBrush WarnEdge = Freeze(Color.FromRgb(0x54, 0x43, 0x20));

    /// <summary>
    /// WPF tries the comma-separated families in order, taking glyphs from Segoe Fluent Icons where
    /// installed and otherwise from Segoe MDL2 Assets.
    /// </summary>
    public static readonly FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// Reads the system setting on every access, so it follows changes to Windows animation
    /// settings; it is true when client-area animations are turned off.
    /// </summary>
    public static bool ReducedMotion => !SystemParameters.ClientAreaAnimation;

    /// <summary>Eylem düğmesi: standart tam bloklu.</summary>
    public static Button Action(string text, string command, Brush background, Brush hover, Brush foreground, bool requireDevice)
    {
        // The right and bottom margins of 8 space neighbouring buttons without the caller adding
        // gaps. The hover brush goes only into the template, while background and foreground stay
        // on the button.
        var button = new Button
        {
            Content = text,
            Height = 38,
            MinWidth = 112,
            Padding = new Thickness(15, 0, 15, 0),
            Margin = new Thickness(0, 0, 8, 8),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            Foreground = foreground,
            Background = background,
            Template = HoverTemplate(hover, 10, false)
        };
        // The path resolves against the button's inherited DataContext. A wrong name only produces
        // a binding error, leaving the button with no command and no exception.
        button.SetBinding(Button.CommandProperty, new Binding(command));
        // Button also disables itself while its command's CanExecute is false, so a device-bound
        // button is usable only when CanRun is true and the command allows execution.
        if (requireDevice) button.SetBinding(UIElement.IsEnabledProperty, new Binding("CanRun"));
        return button;
    }

    /// <summary>Araç sırası düğmesi: ince çerçeveli, sola yaslı ikincil buton.</summary>
    public static Button Quiet(string text, string command, Brush ink, Brush edge, Brush hover, bool requireDevice = true)
    {
        // The Ghost background plus the edge outline from QuietTemplate make this the outlined,
        // left-aligned variant. Unlike Action, the text keeps its ink color on hover because
        // QuietTemplate changes only the background.
        var button = new Button
        {
            Content = text,
            Height = 34,
            MinWidth = 0,
            Padding = new Thickness(14, 0, 14, 0),
            Margin = new Thickness(0, 0, 0, 0),
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            Foreground = ink,
            Background = Ghost,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Template = QuietTemplate(hover, edge, 10)
        };
        button.SetBinding(Button.CommandProperty, new Binding(command));
        // requireDevice defaults to true here, so callers must pass false to keep a button enabled
        // regardless of CanRun.
        if (requireDevice) button.SetBinding(UIElement.IsEnabledProperty, new Binding("CanRun"));
        return button;
    }

    /// <summary>Sade düğme: verilen zemin ve köşe yarıçapıyla.</summary>
    public static Button Plain(string text, Brush ink, Brush fill, Brush hover, double radius = 10)
    {
        // No command binding is set, so the caller wires Click or Command itself; radius goes
        // straight to the template's corner radius.
        var button = new Button
        {
            Content = text,
            Height = 36,
            MinWidth = 108,
            Padding = new Thickness(16, 0, 16, 0),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            Foreground = ink,
            Background = fill,
            Template = HoverTemplate(hover, radius, false)
        };
        return button;
    }

    public static Button Chip(string text, string key)
    {
        // A corner radius of 16 is half the height of 32, which gives fully rounded pill ends.
        var button = new Button
        {
            Content = text,
            Tag = key,
            Height = 32,
            Padding = new Thickness(14, 0, 14, 0),
            Margin = new Thickness(0, 0, 8, 0),
            FontSize = 13,
            Cursor = Cursors.Hand,
            Foreground = Muted,
            Background = Ghost,
            Template = HoverTemplate(GhostHover, 16, false)
        };
        // Every chip sends its own key as CommandParameter to the same SetFilterCommand, and the
        // same key is kept in Tag so code can tell chips apart.
        button.SetBinding(Button.CommandProperty, new Binding("SetFilterCommand"));
        button.CommandParameter = key;
        return button;
    }

    /// <summary>Düğmeye kendi biçimini kendi çizmesini verir:
    /// üzerine gelince zemin ve yazı rengi değişir, deaktifken soluklaşır.</summary>
    public static ControlTemplate HoverTemplate(Brush hover, double radius, bool border)
    {
        // Naming the Border "Face" lets the trigger setters below target it by TargetName.
        var face = new FrameworkElementFactory(typeof(Border));
        face.Name = "Face";
        face.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        // The TemplatedParent bindings feed the button's own Background and Padding into the
        // Border, so values set by the factories, or changed later on the button, show up.
        face.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        face.SetBinding(Border.PaddingProperty, new Binding("Padding") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        // With border true, the outline always uses the shared Line brush; no parameter sets its
        // color.
        if (border)
        {
            face.SetValue(Border.BorderBrushProperty, Line);
            face.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        }

        // Centering the presenter keeps the text in the middle even when MinWidth makes the button
        // wider than its content.
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        content.SetValue(ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        face.AppendChild(content);

        // Each call builds a separate template in code, and the factories call it once per button
        // they create.
        var template = new ControlTemplate(typeof(Button)) { VisualTree = face };
        var over = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // While the mouse is over, this setter overrides the bound background on Face only. The
        // button's own Background is untouched, so leaving the button restores it.
        over.Setters.Add(new Setter(Border.BackgroundProperty, hover, "Face"));
        // Without a TargetName this sets Foreground on the button itself, so on hover the text
        // switches to the Text brush whatever foreground the factory passed.
        over.Setters.Add(new Setter(Control.ForegroundProperty, Text));
        var off = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        // Deaktif düğme soluk görünür
        off.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45, "Face"));
        template.Triggers.Add(over);
        template.Triggers.Add(off);
        return template;
    }

    /// <summary>Araç sırası düğmesinin çerçeveli şablonu: üzerine gelince
    /// zemin değişir, deaktifken soluklaşır.</summary>
    public static ControlTemplate QuietTemplate(Brush hover, Brush edge, double radius)
    {
        var face = new FrameworkElementFactory(typeof(Border));
        face.Name = "Face";
        face.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        // Unlike HoverTemplate, the outline is always drawn, in the caller's edge brush.
        face.SetValue(Border.BorderBrushProperty, edge);
        face.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        face.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        face.SetBinding(Border.PaddingProperty, new Binding("Padding") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        content.SetValue(ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        face.AppendChild(content);

        var template = new ControlTemplate(typeof(Button)) { VisualTree = face };
        var over = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // Hover changes only the background and leaves Foreground to the button, so Quiet buttons
        // keep their ink color.
        over.Setters.Add(new Setter(Border.BackgroundProperty, hover, "Face"));
        var off = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        // Deaktif hücre opacity 0.4
        off.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4, "Face"));
        template.Triggers.Add(over);
        template.Triggers.Add(off);
        return template;
    }

    /// <summary>İnce, koyu kaydırma çubuğu.
    /// Her sayfa aynı şeridi kullanır; varsayılan Windows şeridi yerine.</summary>
    public static Style ScrollBarStyle()
    {
        // The Track must be named PART_Track so the ScrollBar can drive it. The repeat buttons are
        // invisible but still hit-testable, so clicking the bare track still pages. Vertical is
        // the default, with IsDirectionReversed so the minimum sits at the top. The template
        // trigger flips track direction and page commands for horizontal bars, while the style
        // trigger swaps the outer Width and Height.
        const string xaml = """
<Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
       xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
       TargetType="ScrollBar">
  <Setter Property="Background" Value="Transparent"/>
  <Setter Property="Foreground" Value="#111418"/>
  <Setter Property="Width" Value="6"/>
  <Setter Property="MinWidth" Value="6"/>
  <Setter Property="Opacity" Value="0.85"/>
  <Setter Property="Template">
    <Setter.Value>
      <ControlTemplate TargetType="ScrollBar">
        <Grid x:Name="Root" Background="Transparent" Width="6">
          <Track x:Name="PART_Track" IsDirectionReversed="True">
            <Track.DecreaseRepeatButton>
              <RepeatButton x:Name="PageBack" Command="ScrollBar.PageUpCommand" Opacity="0" Focusable="False"/>
            </Track.DecreaseRepeatButton>
            <Track.IncreaseRepeatButton>
              <RepeatButton x:Name="PageForward" Command="ScrollBar.PageDownCommand" Opacity="0" Focusable="False"/>
            </Track.IncreaseRepeatButton>
            <Track.Thumb>
              <Thumb>
                <Thumb.Template>
                  <ControlTemplate TargetType="Thumb">
                    <Border Background="#111418" CornerRadius="3" Margin="1"/>
                  </ControlTemplate>
                </Thumb.Template>
              </Thumb>
            </Track.Thumb>
          </Track>
        </Grid>
        <ControlTemplate.Triggers>
          <Trigger Property="Orientation" Value="Horizontal">
            <Setter TargetName="Root" Property="Width" Value="Auto"/>
            <Setter TargetName="Root" Property="Height" Value="6"/>
            <Setter TargetName="PART_Track" Property="IsDirectionReversed" Value="False"/>
            <Setter TargetName="PageBack" Property="Command" Value="{x:Static ScrollBar.PageLeftCommand}"/>
            <Setter TargetName="PageForward" Property="Command" Value="{x:Static ScrollBar.PageRightCommand}"/>
          </Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
  <Style.Triggers>
    <Trigger Property="Orientation" Value="Horizontal">
      <Setter Property="Width" Value="Auto"/>
      <Setter Property="Height" Value="6"/>
      <Setter Property="MinWidth" Value="0"/>
      <Setter Property="MinHeight" Value="6"/>
    </Trigger>
  </Style.Triggers>
</Style>
""";
        // The XAML is parsed on every call and a new Style is returned each time, so callers that
        // apply it widely can parse once and reuse the result.
        return (Style)XamlReader.Parse(xaml);
    }
}
