/*
 * Builds a borderless license-activation window entirely in code: a brand panel on the left and,
 * on the right, a status card, a license code field and action buttons. `Show` redraws the status
 * card from an `ActivationView`. `WireEvents` connects the buttons and the code field to
 * `RunAsync`, which runs a `LicenseClient` call on the thread pool and turns the returned verdict
 * into a new view. The `_busy`, `_succeeded` and `_closed` flags are shared between the event
 * handlers, the async continuation and the `Closing`/`Closed` handlers. They block re-entry, block
 * closing while a request is running, and block UI updates after the window is gone.
 * `ApplyResponsive` switches between the two-column layout and a stacked one as the width changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Shell;
using PelbeRix.Core.Licensing;
using BrivoVia.Licensing.Client;

namespace BrivoVia;

/// <summary>
/// Lisans etkinleştirme ekranı: koyu lacivert zemin ve altın vurgulu marka görünümü.
/// Lisans kodu girilir; istemci sunucuya bağlanır.
/// </summary>
public sealed class ActivationWindow : Window
{
    /// <summary>
    /// Shared corner radius for the frame and the panel corners, also reused as a vertical margin.
    /// It sets the badge spinner size too: `Spinner(Radius, 2.4)` gives a 22 px ring.
    /// </summary>
    private const double Radius = 22;
    /// <summary>
    /// Below this width the brand column collapses to zero and the compact header appears.
    /// `ApplyResponsive` also uses 980 (brand column width) and 600 (tight code field) as
    /// thresholds.
    /// </summary>
    private const double NarrowBreakpoint = 820;

    /// <summary>
    /// Null when the window comes from `ShowConfigurationMissing`. The activate and retry handlers
    /// check for null before calling it.
    /// </summary>
    private readonly BrivoVia.Licensing.Client.LicenseClient _client;
    /// <summary>
    /// Chooses the configuration-error texts, hides the code section, activate and retry, and makes
    /// `Show` print fixed setup instructions instead of the verdict code.
    /// </summary>
    private readonly bool _configMissing;

    /// <summary>
    /// `_shell` is the outer grid with an 18 px margin, so the frame's drop shadow stays inside the
    /// transparent window. `Entrance` fades and slides it.
    /// </summary>
    private readonly Grid _shell;
    private readonly Border _frame;
    /// <summary>
    /// Two-column grid inside the frame. The brand panel must stay child 0 and the activation panel
    /// child 1, because `ApplyResponsive` finds the right panel's background by index.
    /// </summary>
    private readonly Grid _layout;
    private readonly ColumnDefinition _brandColumn;
    private readonly FrameworkElement _brand;
    private readonly FrameworkElement _compactHeader;

    /// <summary>
    /// These brushes stay unfrozen and are shared by several elements. `AnimateColor` recolors them
    /// in place, so one call changes, for example, the card border and the badge ring stroke
    /// together, since both use `_cardEdge`.
    /// </summary>
    private readonly SolidColorBrush _cardFill;
    private readonly SolidColorBrush _cardEdge;
    private readonly SolidColorBrush _badgeFill;
    private readonly SolidColorBrush _accent;

    /// <summary>
    /// Status card parts. They are created in the constructor and styled later by `StatusCard` and
    /// `DetailsToggle`, because readonly fields can only be assigned there.
    /// </summary>
    private readonly Border _statusCard;
    private readonly TextBlock _badgeGlyph;
    private readonly Path _badgeSpinner;
    private readonly TextBlock _statusTitle;
    private readonly TextBlock _statusText;
    private readonly UniformGrid _summary;
    private readonly Button _detailsToggle;
    private readonly RotateTransform _chevron;
    private readonly Border _details;
    private readonly TextBox _detailsText;

    /// <summary>
    /// Border brush and glow of the code field. `Focus(bool)` animates both when keyboard focus
    /// enters or leaves the text box.
    /// </summary>
    private readonly SolidColorBrush _codeEdge;
    private readonly DropShadowEffect _codeGlow;
    private readonly Border _codeFrame;
    private readonly TextBox _code;
    private readonly TextBlock _watermark;
    private readonly Button _paste;
    private readonly FrameworkElement _codeSection;

    private readonly Button _activate;
    private readonly TextBlock _activateText;
    private readonly Path _activateSpinner;
    private readonly Button _retry;
    private readonly Button _close;
    private readonly Button _closeCaption;

    /// <summary>
    /// True while `RunAsync` waits for the server. It blocks a second request and the Enter
    /// shortcut, and it makes `Closing` cancel unless the request already succeeded.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set once the server allows the license. It lets the `DialogResult = true` close pass the
    /// `Closing` guard while `_busy` is still true.
    /// </summary>
    private bool _succeeded;
    /// <summary>
    /// Set by the `Closed` handler so that work resumed after an await skips focus changes and
    /// `DialogResult` on a window that is already closed.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Last glyph shown in the badge, so the pop animation plays only when the icon really changes.
    /// It is reset to empty while the spinner shows, so the next glyph always animates.
    /// </summary>
    private string _lastGlyph = "";

    /// <summary>Bir lisans kararından sonra açılır; kullanıcı kodu girip etkinleştirebilir
    /// veya "Tekrar doğrula" diyebilir.</summary>
    public ActivationWindow(BrivoVia.Licensing.Client.LicenseClient client, LicenseVerdict verdict)
        : this(client, ActivationStatus.FromVerdict(false, verdict.Code, ClientMessage(verdict)), configMissing: false)
    {
    }

    /// <summary>
    /// Shared constructor. The public overload builds the initial view from a verdict with
    /// `Allowed` forced to false; `ShowConfigurationMissing` passes a null client and the
    /// config-missing view.
    /// </summary>
    private ActivationWindow(BrivoVia.Licensing.Client.LicenseClient client, ActivationView initial, bool configMissing)
    {
        _client = client;
        _configMissing = configMissing;

        Title = "Kuzey Destek · Virüs Temizleme · Lisans";
        Icon = Theme.Logo("logo.ico");
        Width = 940;
        // The height is capped at the work area minus 20. With a 700 px work area the window opens
        // 680 px tall instead of 720; the minimum height is capped the same way.
        Height = Math.Min(720, SystemParameters.WorkArea.Height - 20);
        MinWidth = 480;
        MinHeight = Math.Min(600, SystemParameters.WorkArea.Height - 20);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // No system frame and a transparent background let the rounded, shadowed `_frame` be the
        // visible window edge. `WindowChrome` below restores dragging and resizing.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.CanResize;
        FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        // The top 44 px act as the drag area and an 8 px edge acts as the resize border. Caption
        // buttons opt out through `SetIsHitTestVisibleInChrome` so their clicks are not taken as
        // drags.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 44,
            ResizeBorderThickness = new Thickness(8),
            CornerRadius = new CornerRadius(0),
            GlassFrameThickness = new Thickness(0),
            UseAeroCaptionButtons = false,
        });

        // The alpha values set the resting card tint. `Show` overwrites these brush colors with
        // tone-based ones using alphas 22, 88 and 44.
        _cardFill = new SolidColorBrush(Theme.Alpha(Theme.BrandColor, 22));
        _cardEdge = new SolidColorBrush(Theme.Alpha(Theme.BrandColor, 80));
        _badgeFill = new SolidColorBrush(Theme.Alpha(Theme.BrandColor, 42));
        _accent = new SolidColorBrush(Theme.BrandColor);

        // Every element a builder method styles is created here first. `BrandPanel`, `StatusCard`,
        // `DetailsToggle` and `CodeSection` only configure these instances and expect them to
        // exist.
        _statusCard = new Border();
        _badgeGlyph = new TextBlock();
        _badgeSpinner = Spinner(Radius, 2.4);
        _statusTitle = new TextBlock();
        _statusText = new TextBlock();
        _summary = new UniformGrid { Columns = 2, Visibility = Visibility.Collapsed };
        _chevron = new RotateTransform(0);
        _details = new Border();
        _detailsText = new TextBox();
        _codeEdge = new SolidColorBrush(Theme.EdgeColor);
        _codeGlow = new DropShadowEffect { Color = Theme.BrandColor, BlurRadius = 18, ShadowDepth = 0, Opacity = 0 };
        _codeFrame = new Border();
        _code = new TextBox { MaxLength = 40 };
        _watermark = new TextBlock();
        _paste = MakeButton("Yapıştır", Theme.Alpha(Theme.RaisedColor, 255), Theme.EdgeColor, Theme.Label.Color, 9);
        _activateText = new TextBlock { Text = "Lisansı Etkinleştir" };
        _activateSpinner = Spinner(16, 2.2);
        _detailsToggle = DetailsToggle();
        // No text is passed, so there is no automation name yet; `ActivationPanel` later fills the
        // content with the spinner plus `_activateText`. `primary: true` selects the gradient
        // face.
        _activate = MakeButton(null, Theme.BrandColor, Theme.BrandColor, Color.FromRgb(0x14, 0x10, 0x06), 13, primary: true);
        _retry = MakeButton("Tekrar doğrula", Theme.RaisedColor, Theme.EdgeColor, Theme.Text.Color, 11);
        _close = MakeButton("Kapat", Theme.RaisedColor, Theme.EdgeColor, Theme.Text.Color, 11);
        _closeCaption = CaptionButton("\uE8BB", "Kapat");

        AutomationProperties.SetAutomationId(_activate, "Activate");
        AutomationProperties.SetName(_activate, "Lisansı Etkinleştir");
        AutomationProperties.SetAutomationId(_retry, "Retry");
        AutomationProperties.SetAutomationId(_close, "Close");
        // Tab order runs code field (0), paste (1), activate (2), retry (3), close (4). The
        // caption buttons are not focusable, so they are skipped.
        _activate.TabIndex = 2;
        _retry.TabIndex = 3;
        _close.TabIndex = 4;
        // `IsCancel` makes Escape click `Kapat`, which goes through the same `Close` path and
        // `Closing` guard.
        _close.IsCancel = true;
        _retry.ToolTip = "Bu bilgisayar daha önce etkinleştirildiyse lisansı sunucuda yeniden doğrular.";

        // The compact header and code section must exist before `ActivationPanel` runs, because it
        // adds them into its content stack.
        _brand = BrandPanel();
        _compactHeader = CompactHeader();
        _codeSection = CodeSection();

        _frame = new Border
        {
            CornerRadius = new CornerRadius(Radius),
            BorderBrush = new SolidColorBrush(Theme.Alpha(Theme.EdgeColor, 255)),
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Theme.NavyDeepColor),
            Effect = new DropShadowEffect { BlurRadius = 34, ShadowDepth = 0, Opacity = 0.6, Color = Colors.Black },
        };

        _layout = new Grid();
        _brandColumn = new ColumnDefinition { Width = new GridLength(340) };
        _layout.ColumnDefinitions.Add(_brandColumn);
        _layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _layout.Children.Add(_brand);
        // Added after `_brand`, so it lands at index 1 of `_layout`, where `ApplyResponsive`
        // expects it.
        var activationPanel = ActivationPanel();
        Grid.SetColumn(activationPanel, 1);
        _layout.Children.Add(activationPanel);
        _frame.Child = _layout;

        _shell = new Grid { Margin = new Thickness(18) };
        _shell.Children.Add(_frame);
        Content = _shell;

        // The clip is rebuilt on every layout resize, so the rounded corners follow the current
        // size.
        _layout.SizeChanged += (_, _) => ClipCorners();
        SizeChanged += (_, _) => ApplyResponsive();
        // The initial status is applied without color transitions, and before `WireEvents`, so no
        // handler reacts to this first update.
        Show(initial, animate: false);
        WireEvents();
        // `ActualWidth` is real only after loading, so the responsive layout is applied again
        // here. The entrance animation then runs, and focus goes to Close in configuration mode or
        // to the code field otherwise.
        Loaded += (_, _) =>
        {
            ApplyResponsive();
            Entrance();
            if (_configMissing)
            {
                _close.Focus();
            }
            else
            {
                _code.Focus();
            }
        };
        // Closing by caption, Escape or Alt+F4 is refused while a request runs. After success the
        // flag lets the `DialogResult` close through.
        Closing += (_, args) => { args.Cancel = _busy && !_succeeded; };
        // Stops the endlessly repeating spinner rotations. It also marks the window closed for any
        // `RunAsync` continuation still waiting.
        Closed += (_, _) => { _closed = true; StopSpinners(); };
    }

    /// <summary>Lisans sunucusu yapılandırılmamışken gösterilen pencere.</summary>
    public static void ShowConfigurationMissing() =>
        new ActivationWindow(null!, ActivationStatus.ConfigMissing(), configMissing: true).ShowDialog();

    // ----- Marka -------------------------------------------------------------

    /// <summary>Sol marka paneli: logo, ürün adı, kısa tanıtım ve öne çıkan özellikler.</summary>
    private FrameworkElement BrandPanel()
    {
        // `ClipToBounds` cuts off the two large glows, which sit partly outside the panel through
        // negative margins.
        var panel = new Grid { ClipToBounds = true };
        var backdrop = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        backdrop.GradientStops.Add(new GradientStop(Theme.NavyColor, 0));
        backdrop.GradientStops.Add(new GradientStop(Theme.NavyDeepColor, 1));
        panel.Children.Add(new Border
        {
            Background = backdrop,
            CornerRadius = new CornerRadius(Radius, 0, 0, Radius),
        });
        // The gold glow (460 px) hangs off the top-left corner and the info-colored one (380 px)
        // off the bottom-right. Both fade from their alpha to transparent.
        panel.Children.Add(Glow(Theme.BrandColor, 52, 460, new Thickness(-180, -200, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top));
        panel.Children.Add(Glow(Theme.InfoColor, 28, 380, new Thickness(0, 0, -170, -150), HorizontalAlignment.Right, VerticalAlignment.Bottom));
        // A 1 px divider along the right edge separates the brand panel from the activation panel.
        panel.Children.Add(new Border
        {
            Width = 1,
            HorizontalAlignment = HorizontalAlignment.Right,
            Background = new SolidColorBrush(Theme.Alpha(Theme.EdgeColor, 192)),
        });

        var logo = LogoMark(92);
        var name = new TextBlock
        {
            Text = "TorderexVirüs",
            FontSize = 30,
            FontWeight = FontWeights.SemiBold,
            Foreground = Theme.Text,
            Margin = new Thickness(0, Radius, 0, 0),
        };
        var company = new TextBlock
        {
            Text = "Kuzey Destek · Virüs Temizleme",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Theme.BrandLightColor),
            Margin = new Thickness(0, 4, 0, 0),
        };
        var tagline = new TextBlock
        {
            Text = "Telefon teknik servisleri için Android virüs ve reklam yazılımı temizleme aracı.",
            FontSize = 13,
            LineHeight = 19,
            Foreground = Theme.Label,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0),
        };

        var features = new StackPanel { Margin = new Thickness(0, 30, 0, 0) };
        features.Children.Add(Feature("\uEA18", Theme.SuccessColor, "Kanıta dayalı tespit", "Reklam yazılımı birden çok bağımsız kanıtla doğrulanır."));
        features.Children.Add(Feature("\uE73E", Theme.InfoColor, "Onaylı ve doğrulanan kaldırma", "Onayınız olmadan hiçbir uygulama silinmez."));
        features.Children.Add(Feature("\uE8EA", Theme.BrandColor, "Cihaz güvenlik denetimi", "Yama, root, erişilebilirlik ve varsayılan uygulama kontrolleri."));

        var footer = new TextBlock
        {
            Text = "Sürüm 1.3.0  ·  Kuzey Destek Merkezi",
            FontSize = 11.5,
            Foreground = Theme.Muted,
            VerticalAlignment = VerticalAlignment.Bottom,
            TextWrapping = TextWrapping.Wrap,
        };

        // The footer is docked first to the bottom, so the column stack fills the remaining space
        // above it.
        var body = new DockPanel { Margin = new Thickness(36, 44, 32, 30), LastChildFill = true };
        DockPanel.SetDock(footer, Dock.Bottom);
        body.Children.Add(footer);
        var column = new StackPanel();
        column.Children.Add(logo);
        column.Children.Add(name);
        column.Children.Add(company);
        column.Children.Add(tagline);
        column.Children.Add(features);
        body.Children.Add(column);
        panel.Children.Add(body);

        // Staggered entrance: the logo also scales up from 0.88. The feature rows start at 340 ms
        // and step by 70 ms, giving 340, 410 and 480 for the three rows.
        Rise(logo, 120, 14, 0.88);
        Rise(name, 200);
        Rise(company, 240);
        Rise(tagline, 280);
        var delay = 340;
        foreach (UIElement feature in features.Children)
        {
            Rise((FrameworkElement)feature, delay);
            delay += 70;
        }

        return panel;
    }

    /// <summary>Altın halka üzerinde marka görseli.</summary>
    private static FrameworkElement LogoMark(double size)
    {
        // Layers, bottom to top: a soft halo extending 16 px beyond the mark, a ring with a
        // gradient stroke, a faint inner ring inset 7 px, and the image. The image margin is 17%
        // of the size, so about 15.6 px at size 92.
        var mark = new Grid { Width = size, Height = size, HorizontalAlignment = HorizontalAlignment.Left };
        var halo = new RadialGradientBrush(Theme.Alpha(Theme.BrandColor, 64), Theme.Alpha(Theme.BrandColor, 0));
        mark.Children.Add(new Ellipse { Fill = halo, Margin = new Thickness(-16), IsHitTestVisible = false });
        var ring = new LinearGradientBrush(Theme.BrandLightColor, Theme.BrandDeepColor, 45);
        mark.Children.Add(new Ellipse { Stroke = ring, StrokeThickness = 2, Fill = new SolidColorBrush(Theme.SurfaceColor) });
        mark.Children.Add(new Ellipse
        {
            Stroke = new SolidColorBrush(Theme.Alpha(Theme.BrandColor, 48)),
            StrokeThickness = 1,
            Margin = new Thickness(7),
        });
        var image = new Image
        {
            Source = Theme.Logo("logo.png"),
            Margin = new Thickness(size * 0.17),
            Stretch = System.Windows.Media.Stretch.Uniform,
        };
        RenderOptions.SetBitmapScalingMode(image, System.Windows.Media.BitmapScalingMode.HighQuality);
        mark.Children.Add(image);

        AutomationProperties.SetName(mark, "TorderexVirüs logosu");
        return mark;
    }

    /// <summary>
    /// A feature row with the icon tile docked left and the title/detail stack filling the rest.
    /// The tint sets both the tile colors (alphas 36 and 72) and the glyph color.
    /// </summary>
    private static FrameworkElement Feature(string glyph, Color tint, string title, string detail)
    {
        var icon = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Theme.Alpha(tint, 36)),
            BorderBrush = new SolidColorBrush(Theme.Alpha(tint, 72)),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = glyph,
                FontFamily = Theme.Icons,
                FontSize = 15,
                Foreground = new SolidColorBrush(tint),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var text = new StackPanel { Margin = new Thickness(14, 0, 0, 0) };
        text.Children.Add(new TextBlock { Text = title, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.Text });
        text.Children.Add(new TextBlock
        {
            Text = detail,
            FontSize = 12.0,
            Foreground = Theme.Label,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0),
        });
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 18) };
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(text);
        return row;
    }

    /// <summary>Dar pencerede sol marka paneli yerine gösterilen kompakt logo ve ad.</summary>
    private FrameworkElement CompactHeader()
    {
        // Starts collapsed. `ApplyResponsive` shows it only in the stacked layout, in place of the
        // hidden brand panel.
        var mark = LogoMark(46);
        mark.Margin = new Thickness(0, 0, 14, 0);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = "TorderexVirüs", FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = Theme.Text });
        text.Children.Add(new TextBlock
        {
            Text = "Kuzey Destek · Virüs Temizleme",
            FontSize = 12.0,
            Foreground = new SolidColorBrush(Theme.BrandLightColor),
        });
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, Radius), Visibility = Visibility.Collapsed };
        DockPanel.SetDock(mark, Dock.Left);
        row.Children.Add(mark);
        row.Children.Add(text);
        return row;
    }

    /// <summary>Sağ panel: başlık, durum kartı, lisans kodu alanı ve eylem düğmeleri.</summary>
    private FrameworkElement ActivationPanel()
    {
        // The first child of `page` must stay the background `Border`: `ApplyResponsive` reaches
        // it as `Children[0]` to round all four corners in the stacked layout.
        var theme = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        theme.GradientStops.Add(new GradientStop(Theme.SurfaceColor, 0));
        theme.GradientStops.Add(new GradientStop(Theme.NavyColor, 1));

        var page = new Grid();

        // Panelin kendi zemini; sağ üstte pencere denetimleri yer alır.
        page.Children.Add(new Border
        {
            Background = theme,
            CornerRadius = new CornerRadius(0, Radius, Radius, 0),
        });

        var minimize = CaptionButton("\uE921", "Simge durumuna küçült");
        minimize.Click += (_, _) => WindowState = WindowState.Minimized;
        // The caption close button goes through `Close`, so the `Closing` guard applies to it as
        // well.
        _closeCaption.Click += (_, _) => Close();
        var windowControls = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 10, 12, 0),
            Children = { minimize, _closeCaption },
        };

        // In configuration mode the header, title, subtitle and privacy texts switch to the
        // configuration-error wording.
        var header = new TextBlock
        {
            Text = _configMissing ? "LİSANS YAPILANDIRMASI" : "LİSANS AKTİVASYONU",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Theme.BrandColor),
        };
        var title = new TextBlock
        {
            Text = _configMissing ? "Lisans sunucusu ayarı eksik" : "Lisansınızı etkinleştirin",
            FontSize = 26,
            FontWeight = FontWeights.SemiBold,
            Foreground = Theme.Text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        };
        var subtitle = new TextBlock
        {
            Text = _configMissing
                ? "Bu kurulumda lisans sunucusu adresi bulunamadı ve bilgisayarda kullanılabilir bir lisans kaydı yok."
                : "Satın aldığınız lisans kodunu girerek bu bilgisayarı TorderexVirüs lisansınıza bağlayın.",
            FontSize = 13.5,
            LineHeight = 20,
            Foreground = Theme.Label,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, Radius),
        };

        // The action row has three columns, with a 12 px gap between the two buttons.
        var actions = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        actions.Children.Add(_retry);
        Grid.SetColumn(_close, 2);
        actions.Children.Add(_close);
        // Without a server there is nothing to retry, so Close is moved to column 0 and spans all
        // three columns.
        if (_configMissing)
        {
            _retry.Visibility = Visibility.Collapsed;
            Grid.SetColumn(_close, 0);
            Grid.SetColumnSpan(_close, 3);
        }

        _activate.Height = 52;
        _activate.Margin = new Thickness(0, 20, 0, 0);
        _activate.Visibility = _configMissing ? Visibility.Collapsed : Visibility.Visible;
        var activateContent = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { _activateSpinner, _activateText },
        };
        _activate.Content = activateContent;
        _activateText.FontSize = 15;
        _activateText.FontWeight = FontWeights.SemiBold;
        _activateText.VerticalAlignment = VerticalAlignment.Center;
        _activateSpinner.Margin = new Thickness(0, 0, 10, 0);
        // The spinner stays collapsed until `SetBusy(true)` shows it and starts its rotation.
        _activateSpinner.Visibility = Visibility.Collapsed;
        _retry.Height = 42;
        _close.Height = 42;

        var privacy = new DockPanel { Margin = new Thickness(0, Radius, 0, 0) };
        var shield = new TextBlock
        {
            Text = "\uE72E",
            FontFamily = Theme.Icons,
            FontSize = 13,
            Foreground = new SolidColorBrush(Theme.SuccessColor),
            Margin = new Thickness(0, 2, 10, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        DockPanel.SetDock(shield, Dock.Left);
        privacy.Children.Add(shield);
        privacy.Children.Add(new TextBlock
        {
            Text = _configMissing
                ? "Lisans kapısı güvenli biçimde kapalı tutuluyor; yapılandırma tamamlanmadan program açılmaz. " +
                  "Destek için Kuzey Destek Merkezi ile iletişime geçin."
                : "Lisans kodunuz yalnızca doğrulama için lisans sunucusuna gönderilir ve bu bilgisayara kaydedilmez. " +
                  "Sorun yaşarsanız Kuzey Destek Merkezi ile iletişime geçin.",
            FontSize = 12,
            LineHeight = 18,
            Foreground = Theme.Muted,
            TextWrapping = TextWrapping.Wrap,
        });

        // The stack is capped at 560 px wide, so fields do not stretch on wide windows.
        var content = new StackPanel
        {
            Margin = new Thickness(44, 54, 44, 34),
            MaxWidth = 560,
        };
        // The order below is the visual order top to bottom. The details toggle and details box
        // sit directly under the status card they explain.
        content.Children.Add(_compactHeader);
        content.Children.Add(header);
        content.Children.Add(title);
        content.Children.Add(subtitle);
        content.Children.Add(StatusCard());
        content.Children.Add(_detailsToggle);
        content.Children.Add(_details);
        content.Children.Add(_codeSection);
        content.Children.Add(_activate);
        content.Children.Add(actions);
        content.Children.Add(privacy);

        Rise(header, 160);
        Rise(title, 200);
        Rise(subtitle, 240);
        Rise(_statusCard, 290, 12);
        Rise(_codeSection, 350, 12);
        Rise(_activate, 400, 12);
        Rise(actions, 440, 12);
        Rise(privacy, 480, 12);

        // Content scrolls vertically when the window is short. `Focusable = false` keeps the
        // scroll viewer out of the tab order.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
            Content = content,
        };
        page.Children.Add(scroll);
        // Added after the scroll viewer so the window controls draw on top of the scrolled content
        // and stay clickable.
        page.Children.Add(windowControls);

        return page;
    }

    /// <summary>
    /// Builds the status card. The `DockPanel` must keep the badge at index 0 and the text column
    /// at index 1, because `Show` casts `Children[1]` to replay its rise. The glyph's
    /// `ScaleTransform` set here is the one `Show` casts and animates.
    /// </summary>
    private Border StatusCard()
    {
        var badge = new Grid { Width = 46, Height = 46, VerticalAlignment = VerticalAlignment.Top };
        badge.Children.Add(new Ellipse { Fill = _badgeFill });
        badge.Children.Add(new Ellipse { Stroke = _cardEdge, StrokeThickness = 1 });
        _badgeGlyph.FontFamily = Theme.Icons;
        _badgeGlyph.FontSize = 19;
        _badgeGlyph.Foreground = _accent;
        _badgeGlyph.HorizontalAlignment = HorizontalAlignment.Center;
        _badgeGlyph.VerticalAlignment = VerticalAlignment.Center;
        _badgeGlyph.RenderTransformOrigin = new Point(0.5, 0.5);
        _badgeGlyph.RenderTransform = new ScaleTransform(1, 1);
        // The badge spinner strokes with `_accent`, so it takes the current tone color together
        // with the glyph.
        _badgeSpinner.Stroke = _accent;
        _badgeSpinner.HorizontalAlignment = HorizontalAlignment.Center;
        _badgeSpinner.VerticalAlignment = VerticalAlignment.Center;
        _badgeSpinner.Visibility = Visibility.Collapsed;
        badge.Children.Add(_badgeGlyph);
        badge.Children.Add(_badgeSpinner);

        _statusTitle.FontSize = 15.5;
        _statusTitle.FontWeight = FontWeights.SemiBold;
        _statusTitle.Foreground = Theme.Text;
        _statusTitle.TextWrapping = TextWrapping.Wrap;
        _statusText.FontSize = 13;
        _statusText.LineHeight = 19;
        _statusText.Foreground = Theme.Label;
        _statusText.TextWrapping = TextWrapping.Wrap;
        _statusText.Margin = new Thickness(0, 4, 0, 0);
        _summary.Margin = new Thickness(-4, 12, -4, 0);

        // Durum değişiklikleri ekran okuyuculara duyurulur.
        AutomationProperties.SetLiveSetting(_statusTitle, AutomationLiveSetting.Assertive);
        AutomationProperties.SetLiveSetting(_statusText, AutomationLiveSetting.Polite);
        AutomationProperties.SetAutomationId(_statusTitle, "StatusTitle");

        var column = new StackPanel { Margin = new Thickness(16, 2, 0, 0) };
        column.Children.Add(_statusTitle);
        column.Children.Add(_statusText);
        column.Children.Add(_summary);

        var row = new DockPanel();
        DockPanel.SetDock(badge, Dock.Left);
        row.Children.Add(badge);
        row.Children.Add(column);

        _statusCard.Background = _cardFill;
        _statusCard.BorderBrush = _cardEdge;
        _statusCard.BorderThickness = new Thickness(1);
        _statusCard.CornerRadius = new CornerRadius(16);
        _statusCard.Padding = new Thickness(16, 14, 18, 16);
        _statusCard.Child = row;
        return _statusCard;
    }

    /// <summary>
    /// The toggle starts collapsed; `Show` makes it visible only when the view carries a technical
    /// code. Its chevron uses the shared `_chevron` transform, so both the click handler and `Show`
    /// can rotate it.
    /// </summary>
    private Button DetailsToggle()
    {
        var chevron = new TextBlock
        {
            Text = "\uE70D",
            FontFamily = Theme.Icons,
            FontSize = 10,
            Margin = new Thickness(0, 1, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = _chevron,
        };
        var label = new TextBlock { Text = "Teknik ayrıntılar", FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        var button = MakeButton(
            null,
            Colors.Transparent,
            Colors.Transparent,
            Theme.Muted.Color,
            8);
        button.Content = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Children = { chevron, label },
        };
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.Padding = new Thickness(6, 4, 8, 4);
        button.Margin = new Thickness(6, 8, 0, 0);
        button.Visibility = Visibility.Collapsed;
        AutomationProperties.SetName(button, "Teknik ayrıntıları göster veya gizle");
        AutomationProperties.SetAutomationId(button, "DetailsToggle");

        // A read-only `TextBox` rather than a `TextBlock`, so the error code can be selected and
        // copied.
        _detailsText.IsReadOnly = true;
        _detailsText.BorderThickness = new Thickness(0);
        _detailsText.Background = Brushes.Transparent;
        _detailsText.Foreground = Theme.Label;
        _detailsText.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        _detailsText.FontSize = 11.5;
        _detailsText.TextWrapping = TextWrapping.Wrap;
        _details.Child = _detailsText;
        _details.Background = new SolidColorBrush(Theme.NavyDeepColor);
        _details.BorderBrush = new SolidColorBrush(Theme.EdgeColor);
        _details.BorderThickness = new Thickness(1);
        _details.CornerRadius = new CornerRadius(10);
        _details.Padding = new Thickness(12, 9, 12, 9);
        _details.Margin = new Thickness(0, 6, 0, 0);
        _details.Visibility = Visibility.Collapsed;
        return button;
    }

    private FrameworkElement CodeSection()
    {
        // The underscore marks L as the access key. With `Target` set, Alt+L moves focus to the
        // code box.
        var label = new Label
        {
            Content = "_Lisans kodu",
            Target = _code,
            Foreground = Theme.Text,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(0),
            Margin = new Thickness(0, Radius, 0, 8),
        };

        var icon = new TextBlock
        {
            Text = "\uE8D7",
            FontFamily = Theme.Icons,
            FontSize = 17,
            Foreground = new SolidColorBrush(Theme.BrandColor),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 12, 0),
        };
        _code.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        _code.FontSize = 19;
        // Typed letters are upper-cased as they are entered, matching the upper-case format in the
        // watermark.
        _code.CharacterCasing = CharacterCasing.Upper;
        _code.Background = Brushes.Transparent;
        _code.Foreground = Theme.Text;
        _code.CaretBrush = new SolidColorBrush(Theme.BrandLightColor);
        _code.SelectionBrush = new SolidColorBrush(Theme.BrandColor);
        _code.BorderThickness = new Thickness(0);
        _code.VerticalContentAlignment = VerticalAlignment.Center;
        _code.Padding = new Thickness(0);
        _code.TabIndex = 0;
        AutomationProperties.SetName(_code, "Lisans kodu");
        AutomationProperties.SetHelpText(_code, "Biçim: TORDEREX-XXXX-XXXX-XXXX-XXXX");
        AutomationProperties.SetAutomationId(_code, "LicenseCode");

        _watermark.Text = "TORDEREX-XXXX-XXXX-XXXX-XXXX";
        _watermark.FontFamily = _code.FontFamily;
        _watermark.FontSize = 19;
        _watermark.Foreground = new SolidColorBrush(Theme.Alpha(Theme.Muted.Color, 144));
        _watermark.VerticalAlignment = VerticalAlignment.Center;
        _watermark.IsHitTestVisible = false;
        _watermark.Margin = new Thickness(2, 0, 0, 0);
        // The watermark sits under the transparent text box in the same cell and ignores hit
        // testing, so clicks reach the box. `TextChanged` hides it once text exists.
        var field = new Grid();
        field.Children.Add(_watermark);
        field.Children.Add(_code);

        _paste.Margin = new Thickness(8, 0, 8, 0);
        _paste.Height = 34;
        _paste.Padding = new Thickness(12, 0, 12, 0);
        _paste.VerticalAlignment = VerticalAlignment.Center;
        _paste.TabIndex = 1;
        _paste.ToolTip = "Panodaki lisans kodunu yapıştır";
        AutomationProperties.SetAutomationId(_paste, "Paste");

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(field, 1);
        Grid.SetColumn(_paste, 2);
        row.Children.Add(icon);
        row.Children.Add(field);
        row.Children.Add(_paste);

        _codeFrame.Height = 58;
        _codeFrame.CornerRadius = new CornerRadius(14);
        _codeFrame.Background = new SolidColorBrush(Theme.NavyDeepColor);
        _codeFrame.BorderBrush = _codeEdge;
        _codeFrame.BorderThickness = new Thickness(1.5);
        _codeFrame.Effect = _codeGlow;
        _codeFrame.Child = row;
        _codeFrame.Cursor = Cursors.IBeam;
        // A click anywhere on the frame, including the icon, focuses the code box.
        _codeFrame.MouseLeftButtonDown += (_, _) => _code.Focus();

        // Beklenen biçimi gösteren yardım metni.
        var hint = new TextBlock
        {
            Text = "Biçim: TORDEREX-XXXX-XXXX-XXXX-XXXX  ·  Tireler ve büyük/küçük harf fark etmez.",
            FontSize = 11.5,
            Foreground = Theme.Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 8, 0, 0),
        };

        // Label, frame and hint stack together. The whole section is collapsed in configuration
        // mode.
        var target = new StackPanel();
        target.Children.Add(label);
        target.Children.Add(_codeFrame);
        target.Children.Add(hint);
        target.Visibility = _configMissing ? Visibility.Collapsed : Visibility.Visible;
        return target;
    }

    // ----- Etkileşim ---------------------------------------------------------------

    private void WireEvents()
    {
        // Clicks are ignored while busy or without a client. Surrounding spaces are trimmed; an
        // empty result shows the empty-code status and refocuses the field without contacting the
        // server.
        _activate.Click += async (_, _) =>
        {
            if (_busy || _client is null)
            {
                return;
            }

            var code = _code.Text.Trim();
            if (code.Length == 0)
            {
                Show(ActivationStatus.EmptyCode());
                _code.Focus();
                return;
            }

            await RunAsync(() => _client.ActivateAsync(code));
        };

        // Retry re-checks the license on the server through `RefreshAsync`, with no code.
        // `RunAsync` supplies the busy guard.
        _retry.Click += async (_, _) =>
        {
            if (_client is not null)
            {
                await RunAsync(() => _client.RefreshAsync());
            }
        };

        _close.Click += (_, _) => Close();

        // All whitespace is removed, not just the ends, and the text is cut to `MaxLength`. For
        // example, 45 characters keep the first 40. Setting `Text` in code is not limited by
        // `MaxLength`, which only limits typing, so the cut is done by hand.
        _paste.Click += (_, _) =>
        {
            try
            {
                if (System.Windows.Clipboard.ContainsText())
                {
                    var text = new string(System.Windows.Clipboard.GetText()
                        .Where(character => !char.IsWhiteSpace(character))
                        .ToArray());
                    _code.Text = text.Length > _code.MaxLength ? text[.._code.MaxLength] : text;
                    _code.CaretIndex = _code.Text.Length;
                }
            }
            catch (ExternalException)
            {
                // Pano başka bir uygulama tarafından kilitliyse sessizce yok sayılır.
            }

            // Focus returns to the field whether or not the paste worked.
            _code.Focus();
        };

        // Enter raises the activate button's `Click` event, so it runs the same handler and
        // checks. `Handled` stops the key from going further.
        _code.KeyDown += (_, args) =>
        {
            if (args.Key == Key.Enter && !_busy)
            {
                args.Handled = true;
                _activate.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        };

        // Typing moves a waiting, entering or rejected status back to the entering view. The last
        // condition skips redrawing when the entering view is already shown, so each keystroke
        // does not replay the animation. During a request nothing changes.
        _code.TextChanged += (_, _) =>
        {
            _watermark.Visibility = _code.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Kod yazılmaya başlanınca bekleme veya ret durumu giriş durumuna döner.
            if (!_busy && _code.Text.Length > 0
                && _statusCard.Tag is ActivationState state
                && state is ActivationState.NeedsActivation or ActivationState.Entering or ActivationState.Rejected
                && (state != ActivationState.Entering || _statusTitle.Text != ActivationStatus.Entering().Title))
            {
                Show(ActivationStatus.Entering());
            }
        };

        _code.GotKeyboardFocus += (_, _) => Focus(true);
        _code.LostKeyboardFocus += (_, _) => Focus(false);

        // Expanding shows the box, turns the chevron 180 degrees over 200 ms and replays a short
        // rise. Collapsing turns it back to 0.
        _detailsToggle.Click += (_, _) =>
        {
            var expanding = _details.Visibility != Visibility.Visible;
            _details.Visibility = expanding ? Visibility.Visible : Visibility.Collapsed;
            Animate(_chevron, RotateTransform.AngleProperty, expanding ? 180 : 0, 200);
            if (expanding)
            {
                Rise(_details, 0, 6, immediate: true);
            }
        };
    }

    /// <summary>
    /// Focus turns the field border to the brand color and raises the glow to 0.45 opacity. Losing
    /// focus reverses both.
    /// </summary>
    private void Focus(bool focused)
    {
        AnimateColor(_codeEdge, focused ? Theme.BrandColor : Theme.EdgeColor, 200);
        Animate(_codeGlow, DropShadowEffect.OpacityProperty, focused ? 0.45 : 0, 220);
    }

    /// <summary>
    /// `Task.Run` moves the client call off the UI thread; the await resumes on the UI thread, so
    /// the views below can be set directly. Only HTTP, timeout and cancellation exceptions are
    /// mapped to a status. The `finally` block re-enables controls on every path except success.
    /// </summary>
    private async Task RunAsync(Func<Task<LicenseVerdict>> action)
    {
        if (_busy)
        {
            return;
        }

        SetBusy(true);
        Show(ActivationStatus.Activating());
        var keepBusy = false;
        try
        {
            LicenseVerdict verdict;
            try
            {
                verdict = await Task.Run(action);
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or OperationCanceledException)
            {
                // The exception type name is appended to the code, for example "server_unreachable
                // · HttpRequestException", so the technical details box shows what failed.
                Show(ActivationStatus.FromVerdict(false, "server_unreachable", null) with
                {
                    // Hata türü teknik ayrıntı olarak koda eklenir.
                    Code = $"server_unreachable · {exception.GetType().Name}",
                }, animate: true);
                return;
            }

            // If the window closed during the request, the verdict is dropped.
            if (_closed)
            {
                return;
            }

            // `ClientMessage` flattens the server text to one line. "a\r\nb" becomes "a  b", and a
            // null message becomes empty.
            var view = ActivationStatus.FromVerdict(verdict.Allowed, verdict.Code, ClientMessage(verdict));
            if (verdict.Allowed)
            {
                // On success the controls stay disabled so nothing can start a second request
                // during the pause. The summary tiles come from the verdict document, and any of
                // its fields may be null.
                keepBusy = true;
                _succeeded = true;
                var payload = verdict.Document;
                Show(view);
                ShowSummary(ActivationStatus.SummaryItems(payload?.Plan, payload?.LicenseExpiresAt, payload?.DeviceLimit, DateTimeOffset.UtcNow));
                // The result stays visible for 1.6 seconds. Then `DialogResult = true` closes the
                // dialog, which the `Closing` guard allows because `_succeeded` is set.
                await Task.Delay(SuccessPause);
                if (!_closed)
                {
                    DialogResult = true;
                }
                return;
            }

            Show(view);
        }
        finally
        {
            // Focus returns to the code with everything selected, so a rejected code can be
            // replaced by typing over it.
            if (!keepBusy)
            {
                SetBusy(false);
                if (!_closed)
                {
                    _code.Focus();
                    _code.SelectAll();
                }
            }
        }
    }

    /// <summary>Sunucunun istemci iletisini tek satıra indirger.</summary>
    private static string ClientMessage(LicenseVerdict verdict)
        => (verdict.Message ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();

    /// <summary>
    /// Redraws the status card from a view. With `animate` false the speed is 0, so `AnimateColor`
    /// sets the colors at once instead of animating.
    /// </summary>
    private void Show(ActivationView view, bool animate = true)
    {
        // Son gösterilen durum, kod yazılırken karşılaştırma için saklanır.
        _statusCard.Tag = view.State;
        _statusTitle.Text = view.Title;
        _statusText.Text = view.Message;
        var tone = Theme.ToneColor(view.Tone);
        var speed = (animate ? 260 : 0);
        AnimateColor(_accent, tone, speed);
        AnimateColor(_cardFill, Theme.Alpha(tone, 22), speed);
        AnimateColor(_cardEdge, Theme.Alpha(tone, 88), speed);
        AnimateColor(_badgeFill, Theme.Alpha(tone, 44), speed);

        // Etkinleştirme sırasında simge yerine dönen halka gösterilir.
        var spinning = view.State == ActivationState.Activating;
        _badgeSpinner.Visibility = spinning ? Visibility.Visible : Visibility.Collapsed;
        _badgeGlyph.Visibility = spinning ? Visibility.Collapsed : Visibility.Visible;
        var glyph = GlyphOf(view.State);
        _badgeGlyph.Text = glyph;
        if (animate && glyph != _lastGlyph && !spinning)
        {
            var scale = (ScaleTransform)_badgeGlyph.RenderTransform;
            // Success uses a back ease that overshoots slightly before settling; other states use
            // a plain cubic ease. Both scale the glyph from 0.6 to 1 over 280 ms.
            var ease = view.IsSuccess ? (IEasingFunction)new BackEase { Amplitude = 0.35, EasingMode = EasingMode.EaseOut } : new CubicEase { EasingMode = EasingMode.EaseOut };
            Animate(scale, ScaleTransform.ScaleXProperty, 1, 280, from: 0.6, ease);
            Animate(scale, ScaleTransform.ScaleYProperty, 1, 280, from: 0.6, ease);
        }

        _lastGlyph = spinning ? "" : glyph;

        if (animate)
        {
            // Child 1 of the card's `DockPanel` is the title/text column. It fades up from 0.35
            // rather than 0, so the old text does not blink out.
            Rise((FrameworkElement)((DockPanel)_statusCard.Child).Children[1], 0, 6, immediate: true, fromOpacity: 0.35);
        }

        // The summary grid belongs only to success views, so every other view clears it.
        // `RunAsync` fills it after this call.
        if (!view.IsSuccess)
        {
            _summary.Visibility = Visibility.Collapsed;
            _summary.Children.Clear();
        }

        // Technical details appear only for a non-empty code in an outcome state. Waiting,
        // entering, activating and activated views never show the toggle.
        var technical = view.Code.Length > 0
            && view.State is not ActivationState.NeedsActivation
                and not ActivationState.Entering
                and not ActivationState.Activating
                and not ActivationState.Activated;
        // In configuration mode the box always shows fixed setup instructions, whatever code the
        // view holds.
        _detailsText.Text = !technical
            ? ""
            : _configMissing
                ? "Hata kodu: config_missing\n" +
                  "Çözüm: appsettings.json içinde \"Licensing:ServerUrl\" değerini ayarlayın " +
                  "veya BRIVOVIA_LICENSE_SERVER ortam değişkenini tanımlayın."
                : "Hata kodu: " + view.Code;
        _detailsToggle.Visibility = technical ? Visibility.Visible : Visibility.Collapsed;
        // When details no longer apply, the box is collapsed and the chevron resets at once, so
        // the next failure starts closed.
        if (!technical)
        {
            _details.Visibility = Visibility.Collapsed;
            Animate(_chevron, RotateTransform.AngleProperty, 0, 0);
        }
    }

    /// <summary>
    /// Builds one tile per summary item. A single item gets one column; otherwise two, so 3 items
    /// give two rows with one tile on the second.
    /// </summary>
    private void ShowSummary(IReadOnlyList<SummaryItem> items)
    {
        _summary.Children.Clear();
        _summary.Columns = items.Count == 1 ? 1 : 2;
        // Tiles rise in turn at 120, 190, 260 ms and so on.
        var delay = 120;
        foreach (var item in items)
        {
            var tile = new Border
            {
                Margin = new Thickness(4),
                Padding = new Thickness(12, 9, 12, 10),
                CornerRadius = new CornerRadius(11),
                Background = new SolidColorBrush(Theme.Alpha(Theme.NavyDeepColor, 176)),
                BorderBrush = new SolidColorBrush(Theme.Alpha(Theme.SuccessColor, 64)),
                BorderThickness = new Thickness(1),
                Child = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = item.Label, FontSize = 11.0, Foreground = Theme.Label },
                        new TextBlock
                        {
                            Text = item.Value,
                            FontSize = 15.0,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = Theme.Text,
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(0, 2, 0, 0),
                        },
                    },
                },
            };
            AutomationProperties.SetName(tile, $"{item.Label}: {item.Value}");
            _summary.Children.Add(tile);
            Rise(tile, delay, 8, immediate: true);
            delay += 70;
        }

        // Empty input leaves the grid collapsed.
        _summary.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// States not listed, such as needing activation or activating, fall through to the same glyph
    /// the code field's icon uses.
    /// </summary>
    private static string GlyphOf(ActivationState state)
    {
        return state switch
        {
            ActivationState.Activated => "\uE73E",
            ActivationState.Rejected => "\uE711",
            ActivationState.Expired => "\uE823",
            ActivationState.Revoked => "\uE72E",
            ActivationState.DeviceLimitReached => "\uE7F8",
            ActivationState.ServerUnreachable => "\uE774",
            ActivationState.RateLimited => "\uE916",
            ActivationState.ConfigMissing => "\uE713",
            ActivationState.Entering => "\uE70F",
            ActivationState.Failed => "\uE7BA",
            _ => "\uE8D7",
        };
    }

    /// <summary>
    /// All buttons are disabled while busy, the caption close included. The code box only becomes
    /// read-only, so its text stays readable.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        _activate.IsEnabled = !busy;
        _retry.IsEnabled = !busy;
        _close.IsEnabled = !busy;
        _closeCaption.IsEnabled = !busy;
        _paste.IsEnabled = !busy;
        _code.IsReadOnly = busy;
        _activateText.Text = busy ? "Doğrulanıyor…" : "Lisansı Etkinleştir";
        // While busy the label switches to the same light color as the primary button's disabled
        // trigger.
        var glyphColor = busy ? Color.FromRgb(0xEC, 0xE0, 0xC4) : Color.FromRgb(0x14, 0x10, 0x06);
        _activateText.Foreground = new SolidColorBrush(glyphColor);
        // The spinner reuses the label's brush, so the two always share a color.
        _activateSpinner.Stroke = _activateText.Foreground;
        _activateSpinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        Cursor = busy ? Cursors.AppStarting : null;
        if (busy)
        {
            Spin(_activateSpinner);
            Spin(_badgeSpinner);
        }
        else
        {
            StopSpinners();
        }
    }

    /// <summary>
    /// Removing the animation clears the rotation, and the angle falls back to its base value.
    /// </summary>
    private void StopSpinners()
    {
        (_activateSpinner.RenderTransform as RotateTransform)?.BeginAnimation(RotateTransform.AngleProperty, null);
        (_badgeSpinner.RenderTransform as RotateTransform)?.BeginAnimation(RotateTransform.AngleProperty, null);
    }

    // ----- Düzen ---------------------------------------------------------------

    private static readonly TimeSpan SuccessPause = TimeSpan.FromMilliseconds(1600);
    private static readonly Duration Quick = new(TimeSpan.FromMilliseconds(240));

    /// <summary>
    /// The `ActualWidth &gt; 0` checks keep a window that is not yet measured from being treated as
    /// narrow. At 700 px the layout stacks; at 900 the brand column is 310; at 1000 it is 340.
    /// Below 600 the code font shrinks to 16 and paste becomes an icon.
    /// </summary>
    private void ApplyResponsive()
    {
        var stacked = ActualWidth > 0 && ActualWidth < NarrowBreakpoint;
        _brandColumn.Width = stacked ? new GridLength(0) : new GridLength(ActualWidth < 980 ? 310 : 340);
        _brand.Visibility = stacked ? Visibility.Collapsed : Visibility.Visible;
        _compactHeader.Visibility = stacked ? Visibility.Visible : Visibility.Collapsed;

        var tight = ActualWidth > 0 && ActualWidth < 600;
        _code.FontSize = tight ? 16 : 19;
        _watermark.FontSize = _code.FontSize;
        _paste.Content = tight
            ? new TextBlock { Text = "\uE77F", FontFamily = Theme.Icons, FontSize = 14 }
            : "Yapıştır";
        _paste.Padding = tight ? new Thickness(10, 0, 10, 0) : new Thickness(12, 0, 12, 0);

        // Dar düzende marka paneli gizlendiği için sağ panelin zemini her köşeden yuvarlanır.
        if (_layout.Children.Count > 1 && _layout.Children[1] is Grid project
            && project.Children[0] is Border plate)
        {
            plate.CornerRadius = stacked
                ? new CornerRadius(Radius)
                : new CornerRadius(0, Radius, Radius, 0);
        }
    }

    /// <summary>
    /// The clip keeps square-cornered content, such as the scroll viewer, inside the rounded frame.
    /// A zero size is skipped because it would clip everything away.
    /// </summary>
    private void ClipCorners()
    {
        if (_layout.ActualWidth < 1 || _layout.ActualHeight < 1)
        {
            return;
        }

        // The radius is one less than the frame's (21 against 22), so the clip stays inside the
        // frame's 1 px rounded border.
        _layout.Clip = new System.Windows.Media.RectangleGeometry(
            new Rect(0, 0, _layout.ActualWidth, _layout.ActualHeight),
            Radius - 1,
            Radius - 1);
    }

    /// <summary>
    /// When reduced motion is on, the shell is left fully visible with no transform. Otherwise it
    /// fades in over 300 ms while sliding 16 px up over 420 ms.
    /// </summary>
    private void Entrance()
    {
        if (Theme.ReducedMotion)
        {
            return;
        }

        _shell.Opacity = 0;
        var lift = new TranslateTransform(0, 16);
        _shell.RenderTransform = lift;
        _shell.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        });
        lift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(16, 0, TimeSpan.FromMilliseconds(420))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        });
    }

    // ----- Animasyon yardımcıları ------------------------------------------------

    /// <summary>Öğeyi hafifçe yukarı kaydırarak ve belirginleştirerek gösterir; öğe henüz yüklenmemişse
    /// animasyon <c>Loaded</c> olayına bırakılır.</summary>
    private static void Rise(FrameworkElement target, int delayMs, double from = 12, double scaleFrom = 1, bool immediate = false, double fromOpacity = 0)
    {
        // With reduced motion the element is only forced visible, because elements may have been
        // set to their start opacity earlier.
        if (Theme.ReducedMotion)
        {
            target.Opacity = 1;
            return;
        }

        // Elements that are already loaded, or that the caller wants animated now, run at once.
        // Otherwise the start opacity is set now so the element does not flash before its delayed
        // animation begins.
        if (immediate || target.IsLoaded)
        {
            RunRise();
            return;
        }

        target.Opacity = fromOpacity;
        // Tek seferlik abonelik: ilk Loaded olayında kendini kaldırır.
        RoutedEventHandler? once = null;
        once = (_, _) => { target.Loaded -= once; RunRise(); };
        target.Loaded += once;
        return;

        // The element's `RenderTransform` is replaced by a scale-then-translate group. Opacity
        // runs 360 ms, the lift 420 ms, and the optional scale 520 ms, all after the same delay.
        void RunRise()
        {
            var lift = new TranslateTransform(0, from);
            var scale = new ScaleTransform(scaleFrom, scaleFrom);
            var group = new TransformGroup();
            group.Children.Add(scale);
            group.Children.Add(lift);

            target.RenderTransformOrigin = new Point(0.5, 0.5);
            target.RenderTransform = group;

            var delay = TimeSpan.FromMilliseconds(delayMs);
            target.BeginAnimation(OpacityProperty, new DoubleAnimation(fromOpacity, 1, TimeSpan.FromMilliseconds(360))
            {
                BeginTime = delay,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            });
            lift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(from, 0, TimeSpan.FromMilliseconds(420))
            {
                BeginTime = delay,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            });
            // The scale is animated only when it starts below or above 1, as for the brand logo at
            // 0.88. The Y axis gets a clone of the X animation.
            if (scaleFrom != 1)
            {
                var animation = new DoubleAnimation(scaleFrom, 1, TimeSpan.FromMilliseconds(520))
                {
                    BeginTime = delay,
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                };
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, animation.Clone());
            }
        }
    }

    /// <summary>
    /// Zero duration or reduced motion clears any running animation before setting the value,
    /// because an active animation would otherwise override the local value. Without `from`, the
    /// animation starts from the current value, which lets it reverse smoothly mid-flight.
    /// </summary>
    private static void Animate(Animatable target, DependencyProperty property, double to, int ms, double? from = null, IEasingFunction? ease = null)
    {
        if (ms <= 0 || Theme.ReducedMotion)
        {
            target.BeginAnimation(property, null);
            target.SetValue(property, to);
            return;
        }

        var animation = new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms))
        {
            EasingFunction = ease ?? new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        if (from is { } start)
        {
            animation.From = start;
        }

        target.BeginAnimation(property, animation);
    }

    /// <summary>
    /// Same pattern for brush colors: clear the running animation, then set, when there is no time;
    /// otherwise ease from the current color.
    /// </summary>
    private static void AnimateColor(SolidColorBrush brush, Color to, int ms)
    {
        if (ms <= 0 || Theme.ReducedMotion)
        {
            brush.BeginAnimation(SolidColorBrush.ColorProperty, null);
            brush.Color = to;
            return;
        }

        brush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(to, TimeSpan.FromMilliseconds(ms))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        });
    }

    /// <summary>
    /// A soft circle with a radial gradient that fades from the given alpha to transparent. It
    /// ignores hit testing so it never blocks clicks.
    /// </summary>
    private static Ellipse Glow(Color color, byte alpha, double size, Thickness margin, HorizontalAlignment horizontal, VerticalAlignment vertical)
    {
        var ellipse = new Ellipse
        {
            Width = size,
            Height = size,
            Margin = margin,
            HorizontalAlignment = horizontal,
            VerticalAlignment = vertical,
            IsHitTestVisible = false,
        };
        ellipse.Fill = new RadialGradientBrush(Theme.Alpha(color, alpha), Theme.Alpha(color, 0));
        return ellipse;
    }

    /// <summary>
    /// A three-quarter ring, with ends rounded. The radius is (size - thickness)/2, so size 16 and
    /// thickness 2.2 give 6.9 around center 8. The arc runs clockwise from the top point to the
    /// left point.
    /// </summary>
    private static Path Spinner(double size, double thickness)
    {
        var radius = (size - thickness) / 2;
        var center = size / 2;
        var figure = new PathFigure { StartPoint = new Point(center, center - radius), IsClosed = false };
        figure.Segments.Add(new ArcSegment(new Point(center - radius, center), new System.Windows.Size(radius, radius), 0, true, SweepDirection.Clockwise, true));
        var path = new Path
        {
            Width = size,
            Height = size,
            Data = new PathGeometry([figure]),
            StrokeThickness = thickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Stroke = new SolidColorBrush(Color.FromRgb(0x14, 0x10, 0x06)),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(),
        };
        return path;
    }

    /// <summary>
    /// Rotates 0 to 360 endlessly. Reduced motion slows a turn to 2.4 s instead of stopping it, so
    /// a wait is still visible.
    /// </summary>
    private static void Spin(Path spinner)
    {
        var rotation = spinner.RenderTransform as RotateTransform ?? new RotateTransform();
        spinner.RenderTransform = rotation;
        rotation.BeginAnimation(
            RotateTransform.AngleProperty,
            new DoubleAnimation(0, 360, TimeSpan.FromSeconds(Theme.ReducedMotion ? 2.4 : 0.9))
            {
                RepeatBehavior = RepeatBehavior.Forever,
            });
    }

    // ----- Bileşenler --------------------------------------------------------

    private static Button CaptionButton(string glyph, string name)
    {
        // Caption buttons are mouse-only and marked hit-testable inside the chrome caption area,
        // so clicks reach them instead of starting a window drag.
        var button = MakeButton(null, Colors.Transparent, Colors.Transparent, Theme.Label.Color, 8);
        button.Content = new TextBlock { Text = glyph, FontFamily = Theme.Icons, FontSize = 10.5 };
        button.Width = 38;
        button.Height = 32;
        button.Padding = new Thickness(0);
        button.Margin = new Thickness(2, 0, 0, 0);
        button.Focusable = false;
        button.ToolTip = name;
        AutomationProperties.SetName(button, name);
        WindowChrome.SetIsHitTestVisibleInChrome(button, true);
        return button;
    }

    /// <summary>
    /// Builds a button whose whole look comes from a code-built template: the `Root` grid carries
    /// the press scale, `Face` draws the fill and edge, `Sheen` is a hover overlay, and a
    /// `ContentPresenter` uses `Padding` as its margin. The primary style replaces the face color
    /// with a frozen gold gradient.
    /// </summary>
    private static Button MakeButton(string? text, Color face, Color edge, Color ink, double radius, bool primary = false)
    {
        Brush brush;
        if (primary)
        {
            // Altın gradyan (açık → marka → koyu).
            var gradient = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            gradient.GradientStops.Add(new GradientStop(Theme.BrandLightColor, 0));
            gradient.GradientStops.Add(new GradientStop(Theme.BrandColor, 0.55));
            gradient.GradientStops.Add(new GradientStop(Theme.BrandDeepColor, 1));
            gradient.Freeze();
            brush = gradient;
        }
        else
        {
            brush = new SolidColorBrush(face);
        }

        var root = new FrameworkElementFactory(typeof(Grid)) { Name = "Root" };
        root.SetValue(UIElement.RenderTransformOriginProperty, new Point(0.5, 0.5));
        root.SetValue(UIElement.RenderTransformProperty, new ScaleTransform(1, 1));

        var face2 = new FrameworkElementFactory(typeof(Border)) { Name = "Face" };
        face2.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        face2.SetValue(Border.BackgroundProperty, brush);
        face2.SetValue(Border.BorderBrushProperty, new SolidColorBrush(primary ? Theme.Alpha(Theme.BrandLightColor, 144) : edge));
        // A fully transparent edge color means no border at all, not an invisible 1 px one.
        face2.SetValue(Border.BorderThicknessProperty, new Thickness(edge.A != 0 ? 1 : 0));
        root.AppendChild(face2);

        var sheen = new FrameworkElementFactory(typeof(Border)) { Name = "Sheen" };
        sheen.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        sheen.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(primary ? (byte)48 : (byte)20, 255, 255, 255)));
        sheen.SetValue(UIElement.OpacityProperty, 0.0);
        sheen.SetValue(UIElement.IsHitTestVisibleProperty, false);
        root.AppendChild(sheen);

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        content.SetValue(MarginProperty, new TemplateBindingExtension(PaddingProperty));
        root.AppendChild(content);

        // The trigger storyboards find `Sheen` and `Root` by these names, within the template's
        // own name scope.
        var template = new ControlTemplate(typeof(Button)) { VisualTree = root };

        template.Triggers.Add(new Trigger
        {
            Property = UIElement.IsMouseOverProperty,
            Value = true,
            EnterActions = { new BeginStoryboard { Storyboard = Board("Sheen", "Opacity", 1, 160) } },
            ExitActions = { new BeginStoryboard { Storyboard = Board("Sheen", "Opacity", 0, 220) } },
        });
        // Pressing shrinks the button to 97.5% over 90 ms and releasing restores it over 160 ms.
        template.Triggers.Add(new Trigger
        {
            Property = ButtonBase.IsPressedProperty,
            Value = true,
            EnterActions = { new BeginStoryboard { Storyboard = PressBoard(0.975, 90) } },
            ExitActions = { new BeginStoryboard { Storyboard = PressBoard(1.0, 160) } },
        });
        // When disabled, the face is dimmed to alpha 160, or stays clear if it was transparent.
        // The foreground is muted and the sheen hidden. Non-primary buttons fade to 0.55 opacity,
        // while the primary keeps full opacity with a translucent gold face.
        template.Triggers.Add(new Trigger
        {
            Property = UIElement.IsEnabledProperty,
            Value = false,
            Setters =
            {
                new Setter(Border.BackgroundProperty, new SolidColorBrush(primary
                    ? Theme.Alpha(Theme.BrandColor, 88)
                    : Theme.Alpha(face, face.A == 0 ? (byte)0 : (byte)160)), "Face"),
                new Setter(ForegroundProperty, primary
                    ? new SolidColorBrush(Color.FromRgb(0xEC, 0xE0, 0xC4))
                    : Theme.Muted),
                new Setter(UIElement.OpacityProperty, 0.0, "Sheen"),
                new Setter(UIElement.OpacityProperty, primary ? 1.0 : 0.55, "Root"),
            },
        });

        var button = new Button
        {
            Template = template,
            Foreground = new SolidColorBrush(ink),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(16, 0, 16, 0),
            FocusVisualStyle = FocusRing(radius),
        };
        if (text is not null)
        {
            button.Content = text;
            AutomationProperties.SetName(button, text);
        }

        return button;
    }

    /// <summary>
    /// A 2 px ring drawn 3 px outside the control, with a radius 3 larger, so it follows the
    /// button's rounded corners at a constant gap.
    /// </summary>
    private static Style FocusRing(double radius)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius + 3));
        border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Theme.BrandLightColor));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(2));
        border.SetValue(MarginProperty, new Thickness(-3));
        border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        return new Style(typeof(Control))
        {
            Setters = { new Setter(TemplateProperty, new ControlTemplate(typeof(Control)) { VisualTree = border }) },
        };
    }

    /// <summary>
    /// One eased animation aimed at a named template part. Under reduced motion the duration is 0,
    /// so the value jumps.
    /// </summary>
    private static Storyboard Board(string target, string property, double to, int ms)
    {
        var animation = new DoubleAnimation(to, TimeSpan.FromMilliseconds(Theme.ReducedMotion ? 0 : ms))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        };
        Storyboard.SetTargetName(animation, target);
        Storyboard.SetTargetProperty(animation, new PropertyPath(property));

        var board = new Storyboard();
        board.Children.Add(animation);
        return board;
    }

    /// <summary>
    /// Animates `ScaleX` and `ScaleY` of `Root`'s `RenderTransform` through a property path. It
    /// depends on that transform being the `ScaleTransform` set in `MakeButton`.
    /// </summary>
    private static Storyboard PressBoard(double to, int ms)
    {
        var board = new Storyboard();
        foreach (var property in new[] { nameof(ScaleTransform.ScaleX), nameof(ScaleTransform.ScaleY) })
        {
            var animation = new DoubleAnimation(to, TimeSpan.FromMilliseconds(Theme.ReducedMotion ? 0 : ms))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            };
            Storyboard.SetTargetName(animation, "Root");
            Storyboard.SetTargetProperty(animation, new PropertyPath($"(UIElement.RenderTransform).(ScaleTransform.{property})"));
            board.Children.Add(animation);
        }

        return board;
    }
}
