/*
 * Builds the device card and the authorization banner for the main window in code, with every
 * bound value read by property name from whatever DataContext the elements inherit, which the
 * bindings expect to be a VirusViewModel. DeviceCard lays out an identity header and a score
 * panel, then appends the collapsible details section from DeviceInfoCard. That section stacks
 * three InfoGroup blocks, and each one renders a device-info collection with the rows built by
 * InfoTemplate. AuthBanner is a separate panel whose visibility follows NeedsAuth. The only state
 * kept outside the bindings is the details section's expanded flag, held in that ScrollViewer's
 * own Visibility.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BrivoVia;

public sealed partial class MainWindow
{
    /// <summary>
    /// Builds the device card: identity text on the left and the score panel on the right, with the
    /// details section below. Each part binds to a VirusViewModel property by name, so renaming a
    /// property there silently breaks its binding here.
    /// </summary>
    static Border DeviceCard()
    {
        var name = new TextBlock
        {
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Foreground = Theme.Text,
            TextWrapping = TextWrapping.Wrap,
        };
        // No DataContext is set anywhere in this method, so each binding path, such as DeviceTitle
        // here, is resolved against the context inherited from the card's ancestors.
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(VirusViewModel.DeviceTitle)));

        var market = new TextBlock
        {
            Margin = new Thickness(0, 2, 0, 0),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = Theme.Mint,
        };
        market.SetBinding(TextBlock.TextProperty, new Binding(nameof(VirusViewModel.MarketName)));
        // The market line collapses through BoolVisibility when HasMarketName is false, so the
        // connection row moves up directly under the title.
        market.SetBinding(UIElement.VisibilityProperty,
            new Binding(nameof(VirusViewModel.HasMarketName)) { Converter = new BoolVisibility() });

        var linkDot = new Ellipse
        {
            Width = 7,
            Height = 7,
            Margin = new Thickness(0, 1, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The dot's fill and the ADB text's foreground both pass LinkTone through ToneBrush, so
        // the dot and its text always share one colour.
        linkDot.SetBinding(Shape.FillProperty,
            new Binding(nameof(VirusViewModel.LinkTone)) { Converter = new ToneBrush() });

        var adb = new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        adb.SetBinding(TextBlock.TextProperty, new Binding(nameof(VirusViewModel.AdbText)));
        adb.SetBinding(TextBlock.ForegroundProperty,
            new Binding(nameof(VirusViewModel.LinkTone)) { Converter = new ToneBrush() });

        var androidText = new TextBlock
        {
            Margin = new Thickness(10, 0, 0, 0),
            Foreground = Theme.Muted,
            VerticalAlignment = VerticalAlignment.Center,
        };
        androidText.SetBinding(TextBlock.TextProperty, new Binding(nameof(VirusViewModel.AndroidText)));
        // The visibility is taken from the same AndroidText string through TextVisibility, so
        // whatever that converter decides for the text also decides whether the label takes space.
        androidText.SetBinding(UIElement.VisibilityProperty,
            new Binding(nameof(VirusViewModel.AndroidText)) { Converter = new TextVisibility() });

        var connection = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 6, 0, 0),
        };
        connection.Children.Add(linkDot);
        connection.Children.Add(adb);
        connection.Children.Add(androidText);
        // The whole connection row, including the dot and the Android text, follows AdbText, so
        // AndroidText stays hidden whenever AdbText makes this row collapse.
        connection.SetBinding(UIElement.VisibilityProperty,
            new Binding(nameof(VirusViewModel.AdbText)) { Converter = new TextVisibility() });

        // This line trims with an ellipsis instead of wrapping, so the facts line never grows
        // taller than one line however long DeviceFactsText is.
        var deviceFacts = new TextBlock
        {
            Margin = new Thickness(0, 4, 0, 0),
            FontSize = 11.5,
            Foreground = Theme.Muted,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        deviceFacts.SetBinding(TextBlock.TextProperty, new Binding(nameof(VirusViewModel.DeviceFactsText)));
        deviceFacts.SetBinding(UIElement.VisibilityProperty,
            new Binding(nameof(VirusViewModel.DeviceFactsText)) { Converter = new TextVisibility() });

        var ring = new ScoreRing
        {
            Width = 76,
            Height = 76,
        };
        // Score and ScoreTone go straight into the ring's dependency properties with no converter,
        // while the label below turns the same ScoreTone into a brush with ToneBrush.
        ring.SetBinding(ScoreRing.ValueProperty, new Binding(nameof(VirusViewModel.Score)));
        ring.SetBinding(ScoreRing.ToneProperty, new Binding(nameof(VirusViewModel.ScoreTone)));

        var caption = new TextBlock
        {
            Text = "GÜVENLİK PUANI",
            Foreground = Theme.Muted,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
        };

        var label = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        label.SetBinding(TextBlock.TextProperty, new Binding(nameof(VirusViewModel.ScoreLabel)));
        label.SetBinding(TextBlock.ForegroundProperty,
            new Binding(nameof(VirusViewModel.ScoreTone)) { Converter = new ToneBrush() });

        var scorePanel = new StackPanel
        {
            Margin = new Thickness(16, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        scorePanel.Children.Add(ring);
        scorePanel.Children.Add(caption);
        scorePanel.Children.Add(label);
        // ScoreMeaning is the tooltip for the whole panel, so hovering the ring, the caption or
        // the label shows it.
        scorePanel.SetBinding(FrameworkElement.ToolTipProperty,
            new Binding(nameof(VirusViewModel.ScoreMeaning)));
        // The tooltip's show duration is given in milliseconds, so 20000 keeps the score
        // explanation open for 20 seconds.
        ToolTipService.SetShowDuration(scorePanel, 20000);
        // When HasScore is false the panel collapses, the Auto column shrinks to zero width, and
        // the identity column takes the full card width.
        scorePanel.SetBinding(UIElement.VisibilityProperty,
            new Binding(nameof(VirusViewModel.HasScore)) { Converter = new BoolVisibility() });

        var header = new Grid();
        // Column 0 is star-sized, so the identity text gets whatever width the score panel's Auto
        // column leaves, and the wrapping title adapts to that.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var identity = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        identity.Children.Add(name);
        identity.Children.Add(market);
        identity.Children.Add(connection);
        identity.Children.Add(deviceFacts);
        header.Children.Add(identity);

        // Only the score panel needs a column set, because identity stays in the default column 0.
        Grid.SetColumn(scorePanel, 1);
        header.Children.Add(scorePanel);

        // The header and the details section from DeviceInfoCard share one bordered card, so the
        // details open inside the card, below the header.
        return new Border
        {
            Background = Theme.Card,
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(14),
            BorderBrush = Theme.Line,
            BorderThickness = new Thickness(1),
            Child = new StackPanel
            {
                Children = { header, DeviceInfoCard() },
            },
        };
    }

    /// <summary>
    /// This method returns a toggle button above a details viewer that starts collapsed, all inside
    /// a group that disappears while HasDeviceInfo is false.
    /// </summary>
    static FrameworkElement DeviceInfoCard()
    {
        var disclaimer = new TextBlock
        {
            Text = "Yalnızca bilgi amaçlıdır; virüs tespiti veya kaldırma nedeni değildir. · For information only; not a detection or removal reason.",
            Foreground = Theme.Muted,
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        };
        // The vertical scrollbar appears once the content passes 420 units of height. Turning off
        // horizontal scrolling gives the content the viewer's width, so the wrapping value
        // TextBoxes wrap instead of widening.
        var details = new ScrollViewer
        {
            Visibility = Visibility.Collapsed,
            MaxHeight = 420,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(0, 8, 0, 0),
            Content = new StackPanel
            {
                Children =
                {
                    disclaimer,
                    InfoGroup("Bağlantı · Connection", nameof(VirusViewModel.LinkInfo), Theme.Mint),
                    InfoGroup("Cihaz kimliği · Device Identity", nameof(VirusViewModel.IdentityInfo), Theme.Brand),
                    InfoGroup("Android sistemi · Android System", nameof(VirusViewModel.SystemInfo), Theme.Blue),
                },
            },
        };
        var toggleText = new TextBlock
        {
            Text = "Cihaz ayrıntıları · Device Details",
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Theme.Muted,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var chevron = new TextBlock
        {
            Text = "\uE70D",
            FontFamily = Theme.Icons,
            FontSize = 10,
            Foreground = Theme.Muted,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 1, 0, 0),
        };
        var toggle = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { toggleText, chevron },
            },
            Background = Brushes.Transparent,
            Padding = new Thickness(2, 6, 2, 2),
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Yalnızca bilgi amaçlıdır; virüs tespiti veya kaldırma nedeni değildir.",
            Template = Theme.HoverTemplate(Theme.Ghost, 6, border: false),
        };
        // The accessible name is fixed and does not follow the expand state shown in toggleText.
        AutomationProperties.SetName(toggle, "Teknik ayrıntılar");
        // Each card instance keeps its expanded state in details.Visibility alone. A newly built
        // card therefore always starts collapsed, and its first click expands it.
        toggle.Click += (_, _) =>
        {
            // The handler flips one flag, then updates the visibility, label and chevron glyph
            // together, so the three never disagree.
            var expanded = details.Visibility != Visibility.Visible;
            details.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            toggleText.Text = expanded ? "Ayrıntıları gizle · Hide Details" : "Cihaz ayrıntıları · Device Details";
            chevron.Text = expanded ? "\uE70E" : "\uE70D";
        };

        var group = new StackPanel
        {
            Children =
            {
                toggle,
                details,
            },
        };
        // Hiding the group only changes its own Visibility, so the inner details keep whatever
        // expanded state they had when HasDeviceInfo turns true again.
        group.SetBinding(UIElement.VisibilityProperty,
            new Binding(nameof(VirusViewModel.HasDeviceInfo)) { Converter = new BoolVisibility() });
        AutomationProperties.SetName(group, "Bağlı cihaz bilgileri");
        return group;
    }

    static FrameworkElement InfoGroup(string title, string path, Brush accent)
    {
        // For example, "Cihaz kimliği · Device Identity" becomes "CİHAZ KİMLİĞİ · DEVICE
        // IDENTITY", because tr-TR casing maps i to İ. A title with no separator is a single part
        // and gets Turkish casing only.
        var header = new TextBlock
        {
            // The Turkish half is upper-cased in Turkish, the English half after " · " invariantly.
            Text = string.Join(" · ", title.Split(" · ").Select((part, index) => part.ToUpper(index == 0
                ? System.Globalization.CultureInfo.GetCultureInfo("tr-TR") : System.Globalization.CultureInfo.InvariantCulture))),
            Foreground = accent,
            FontSize = 11.5,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 8),
        };
        // Making the ItemsControl unfocusable removes it from tab navigation, while the TextBoxes
        // and buttons inside its rows stay focusable.
        var items = new ItemsControl
        {
            ItemTemplate = InfoTemplate(),
            Focusable = false,
        };
        // The path is resolved against the inherited DataContext, so each group lists whichever
        // VirusViewModel collection its caller names.
        items.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(path));
        return new Border
        {
            Background = Theme.Ghost,
            BorderBrush = Theme.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 12, 14, 4),
            Margin = new Thickness(0, 0, 0, 10),
            Child = new StackPanel
            {
                Children = { header, items },
            },
        };
    }

    /// <summary>
    /// The row is described with FrameworkElementFactory nodes so that the DataTemplate can build a
    /// fresh copy for each DeviceInfoItem. Each row is a title line above a grid holding the value
    /// and a copy button.
    /// </summary>
    static DataTemplate InfoTemplate()
    {
        var label = new FrameworkElementFactory(typeof(TextBlock));
        label.SetBinding(TextBlock.TextProperty, new Binding(nameof(PelbeRix.Core.Detection.DeviceInfoItem.Title)));
        label.SetValue(TextBlock.ForegroundProperty, Theme.Muted);
        label.SetValue(TextBlock.FontSizeProperty, 11.5);
        label.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 1));

        // A read-only TextBox with no border, background or padding looks like plain text but
        // still lets the user select part of the value.
        var value = new FrameworkElementFactory(typeof(TextBox));
        // TextBox.Text binds TwoWay by default, so OneWay keeps the read-only box from trying to
        // write edits back into Display.
        value.SetBinding(TextBox.TextProperty, new Binding(nameof(PelbeRix.Core.Detection.DeviceInfoItem.Display)) { Mode = BindingMode.OneWay });
        value.SetBinding(Control.ForegroundProperty,
            new Binding(nameof(PelbeRix.Core.Detection.DeviceInfoItem.State)) { Converter = new InfoTone() });
        value.SetValue(TextBoxBase.IsReadOnlyProperty, true);
        value.SetValue(Control.BorderThicknessProperty, new Thickness(0));
        value.SetValue(Control.BackgroundProperty, Brushes.Transparent);
        value.SetValue(Control.PaddingProperty, new Thickness(0));
        value.SetValue(Control.FontSizeProperty, 13.5);
        value.SetValue(Control.FontWeightProperty, FontWeights.SemiBold);
        value.SetValue(TextBox.TextWrappingProperty, TextWrapping.Wrap);
        // The value goes in the star column, so it takes all the width the Auto-sized copy button
        // leaves.
        value.SetValue(Grid.ColumnProperty, 0);

        var copy = new FrameworkElementFactory(typeof(Button));
        copy.SetValue(ContentControl.ContentProperty, "Kopyala · Copy");
        copy.SetValue(Control.FontSizeProperty, 11.0);
        copy.SetValue(Control.ForegroundProperty, Theme.Muted);
        copy.SetValue(Control.BackgroundProperty, Theme.Card);
        copy.SetValue(Control.PaddingProperty, new Thickness(9, 3, 9, 4));
        copy.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
        copy.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
        copy.SetValue(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand);
        copy.SetValue(Control.TemplateProperty, Theme.HoverTemplate(Theme.GhostHover, 9, border: false));
        copy.SetValue(FrameworkElement.ToolTipProperty, "Değeri panoya kopyala");
        copy.SetValue(Grid.ColumnProperty, 1);
        // Whether the copy button shows depends on both Long and IsRead together, combined by
        // AllTrueVisibility. Rows that fail that check show the value without a button.
        copy.SetBinding(UIElement.VisibilityProperty, new MultiBinding
        {
            Converter = new AllTrueVisibility(),
            Bindings =
            {
                new Binding(nameof(PelbeRix.Core.Detection.DeviceInfoItem.Long)),
                new Binding(nameof(PelbeRix.Core.Detection.DeviceInfoItem.IsRead)),
            },
        });
        // A handler added to the factory is attached to every generated button. The sender is that
        // button, and its DataContext is the row's DeviceInfoItem.
        copy.AddHandler(Button.ClickEvent, new RoutedEventHandler((sender, _) =>
        {
            // IsRead is checked again at click time, and the copy uses item.Value rather than the
            // formatted Display text.
            if (sender is FrameworkElement element && element.DataContext is PelbeRix.Core.Detection.DeviceInfoItem item
                && item.IsRead)
            {
                try
                {
                    // When the clipboard cannot be opened, SetText throws ExternalException. That
                    // case is swallowed, so the click then copies nothing and gives no feedback.
                    Clipboard.SetText(item.Value);
                }
                catch (System.Runtime.InteropServices.ExternalException)
                {
                    // Another process owns the clipboard — ignore.
                }
            }
        }));

        var grid = new FrameworkElementFactory(typeof(Grid));
        var valueColumn = new FrameworkElementFactory(typeof(ColumnDefinition));
        valueColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star));
        var copyColumn = new FrameworkElementFactory(typeof(ColumnDefinition));
        copyColumn.SetValue(ColumnDefinition.WidthProperty, GridLength.Auto);
        // Appending ColumnDefinition factories to a Grid factory fills the grid's
        // ColumnDefinitions. The value and copy elements are then placed by their Grid.Column
        // values, 0 and 1.
        grid.AppendChild(valueColumn);
        grid.AppendChild(copyColumn);
        grid.AppendChild(value);
        grid.AppendChild(copy);

        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 10));
        // Each row stacks the title above the value grid, and the 10-unit bottom margin separates
        // one item from the next.
        row.AppendChild(label);
        row.AppendChild(grid);
        return new DataTemplate { VisualTree = row };
    }

    /// <summary>
    /// This method builds the banner asking the user to approve the USB debugging prompt on the
    /// phone, with a retry action, shown only while NeedsAuth is true.
    /// </summary>
    static UIElement AuthBanner()
    {
        var text = new TextBlock
        {
            Text = "Telefonda “USB hata ayıklamasına izin verilsin mi?” bildirimini onaylayın.",
            Foreground = Theme.Amber,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };

        // The command is passed by property name, nameof RetryCommand, so Theme.Action gets only a
        // path string. Renaming the command on the view model is not caught at compile time.
        var retry = Theme.Action(
            "Yeniden dene",
            nameof(VirusViewModel.RetryCommand),
            Theme.Ghost,
            Theme.GhostHover,
            Theme.Text,
            false);

        var panel = new StackPanel
        {
            Margin = new Thickness(0, 10, 0, 0),
            Children = { text, retry },
        };
        // BoolVisibility collapses the whole panel, text and retry button together, whenever
        // NeedsAuth is false.
        panel.SetBinding(UIElement.VisibilityProperty,
            new Binding(nameof(VirusViewModel.NeedsAuth)) { Converter = new BoolVisibility() });
        return panel;
    }
}
