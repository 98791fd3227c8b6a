using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace BrivoVia;

/* Kısa, şık açılış (splash) ekranı — dikdörtgen kutu değil, tek kartın içinde logo + marka +
   yükleniyor çubuğu. Açılışı hissettiren TEK tasarım unsuru: küçük bir vurgu çubuğu soldan
   sağa kayıyor. Çubuk ve kart WPF içinde çiziliyor; yalnızca logo görsel dosyasından geliyor. */
public sealed class SplashWindow : Window
{
    public SplashWindow()
    {
        Width = 460;
        Height = 280;
        WindowStyle = WindowStyle.None;
        // AllowsTransparency is only accepted together with WindowStyle.None, so this order of
        // settings matters; together they let the rounded card corners show through.
        AllowsTransparency = true;
        Background = Brushes.Transparent; // gölge/şeffaf kenar için; kart kendi zeminini çiziyor
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // Topmost with no taskbar entry keeps the splash above other windows while it stays out of
        // the taskbar.
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");

        var logo = new Image
        {
            Source = Theme.Logo("logo.png"),
            Width = 76,
            Height = 76,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // High-quality scaling keeps the logo sharp when it is drawn at 76×76 rather than at the
        // image's own size.
        RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);

        var title = new TextBlock
        {
            Text = "Kuzey Bilişim · Virüs Temizleme",
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Foreground = Theme.Text,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0)
        };
        var brand = new TextBlock
        {
            Text = "Kuzey Bilişim Teknik Servis",
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Theme.Brand,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0)
        };
        var status = new TextBlock
        {
            Text = $"Hazırlanıyor…  ·  sürüm {Updates.UpdateService.Current}",
            FontSize = 11.5,
            Foreground = Theme.Muted,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 22, 0, 0)
        };

        /* Yükleniyor çubuğu: pist (açık çizgi) + soldan sağa kayan vurgu. Kayar blok pistin
           İÇİNDE kalır (ClipToBounds); animasyon takma anında değil pist yerleştikten
           sonra (Loaded) başlar — başlangıç/bitiş konumu pist genişliğine bağlı. */
        const double trackW = 220;
        const double blockW = 70;
        // The transform is kept in a local so the Loaded handler can animate the same instance the
        // block renders with.
        var move = new TranslateTransform();
        // Left alignment anchors the block at the track's left edge, which makes the translation
        // offsets measure from x = 0.
        var block = new Border
        {
            Width = blockW,
            Height = 3,
            CornerRadius = new CornerRadius(2),
            Background = Theme.Brand,
            HorizontalAlignment = HorizontalAlignment.Left,
            RenderTransform = move
        };
        var track = new Border
        {
            Width = trackW,
            Height = 3,
            CornerRadius = new CornerRadius(2),
            Background = Theme.Line,
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 0),
            Child = block
        };
        // The animation starts on Loaded rather than in the constructor; the existing comment ties
        // its start and end positions to the track width.
        track.Loaded += (_, _) =>
        {
            // From -blockW to trackW, the block starts fully left of the track and ends fully past
            // its right edge, so each 1100 ms cycle slides it in and out completely; ClipToBounds
            // on the track hides the overhang.
            var anim = new DoubleAnimation(-blockW, trackW, TimeSpan.FromMilliseconds(1100))
            { RepeatBehavior = RepeatBehavior.Forever };
            move.BeginAnimation(TranslateTransform.XProperty, anim);
        };

        var card = new Border
        {
            Background = Theme.Bg,
            BorderBrush = Theme.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(22),
            Padding = new Thickness(32),
            Child = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children = { logo, title, brand, status, track }
            }
        };
        Content = card;
    }
}
