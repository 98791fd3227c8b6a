/*
 * A four-page setup wizard built entirely in code, with welcome, agreement, preparation and done
 * pages. Every button click goes through Move, which advances _page, holds the agreement page
 * until the box is ticked, starts InstallAsync from the preparation page and closes with a true
 * result from the last one. ShowPage derives each panel's visibility and text from _page and
 * _busy, then repaints the check cards, step strip and buttons, so those two fields are the shared
 * state the other methods read. While the install runs, _busy blocks closing and turns Back into a
 * stop button that cancels _work, and progress reports drive the bar through _fill.Tag and
 * PaintBar.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;

namespace BrivoVia;

/// <summary>Ürün kurulumu: sade karşılama, kısa onay, tek kurulum anı.</summary>
public sealed class SetupWindow : Window
{
	private readonly TextBlock _kicker;
	private readonly TextBlock _title;
	private readonly TextBlock _body;
	private readonly TextBlock _status;
	private readonly TextBlock _percent;
	private readonly Border _fill;
	private readonly Border _track;
	private readonly StackPanel _steps;
	private readonly Grid _heroHost;
	private readonly SetupHero _rings;
	private readonly StackPanel _checks;
	private readonly StackPanel _points;
	private readonly CheckBox _accept;
	private readonly Button _back;
	private readonly Button _next;
	private readonly StackPanel _copy;
	/// <summary>
	/// Index of the shown page from 0 to 3, kept in range by the clamp in Move and set directly by
	/// InstallAsync.
	/// </summary>
	private int _page;
	/// <summary>
	/// Sign of the last move, used only to pick the slide offset; starting at 1 gives the first
	/// page the forward offset.
	/// </summary>
	private int _dir = 1;
	/// <summary>
	/// True from the start of InstallAsync until it succeeds or Fail runs; it overrides the
	/// page-based layout in ShowPage, PaintSteps and RefreshButtons.
	/// </summary>
	private bool _busy;
	/// <summary>
	/// A new source is created for each install attempt, and Move cancels it when Back is pressed
	/// while busy.
	/// </summary>
	private CancellationTokenSource? _work;

	public SetupWindow()
	{
		Title = "Kurulum · Örnek Yazılım · Virüs Temizleme";
		Icon = Theme.Logo("logo.ico");
		Width = 720;
		Height = 680;
		MinWidth = 640;
		MinHeight = 600;
		// WPF allows a transparent window only with WindowStyle.None, set below, so the rounded
		// surface border becomes the visible edge.
		AllowsTransparency = true;
		Background = Brushes.Transparent;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		WindowStyle = WindowStyle.None;
		ResizeMode = ResizeMode.NoResize;
		FontFamily = new FontFamily("Segoe UI");
		// The 40-pixel caption height makes the top of the header act as the drag strip of a title
		// bar; the close button opts back into hit testing further down.
		WindowChrome.SetWindowChrome(this, new WindowChrome
		{
			CaptionHeight = 40,
			CornerRadius = new CornerRadius(0),
			GlassFrameThickness = new Thickness(0),
			UseAeroCaptionButtons = false,
		});
		// If the scroll bar style cannot be built, the window keeps the default scroll bars.
		try
		{
			Resources[typeof(ScrollBar)] = Theme.ScrollBarStyle();
		}
		catch
		{
			// stil olmadan da devam eder
		}

		_kicker = new TextBlock
		{
			FontSize = 11,
			FontWeight = FontWeights.SemiBold,
			Foreground = Theme.Brand,
		};
		_title = new TextBlock
		{
			FontSize = 28,
			FontWeight = FontWeights.SemiBold,
			Foreground = Theme.Text,
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 8, 40, 0),
			LineHeight = 34,
		};
		_body = new TextBlock
		{
			Margin = new Thickness(0, 12, 48, 0),
			FontSize = 14.5,
			LineHeight = 24,
			Foreground = Theme.Muted,
			TextWrapping = TextWrapping.Wrap,
		};
		_status = new TextBlock
		{
			Margin = new Thickness(0, 16, 0, 8),
			FontSize = 13,
			Foreground = Theme.Label,
			TextWrapping = TextWrapping.Wrap,
		};
		_percent = new TextBlock
		{
			FontSize = 12,
			FontWeight = FontWeights.SemiBold,
			Foreground = Theme.Brand,
			HorizontalAlignment = HorizontalAlignment.Right,
			Visibility = Visibility.Collapsed,
		};
		// The fill starts at zero width; PaintBar animates it, and its Tag carries the latest
		// percent between reports.
		_fill = new Border
		{
			Height = 6,
			Width = 0,
			Background = Theme.Brand,
			HorizontalAlignment = HorizontalAlignment.Left,
			CornerRadius = new CornerRadius(3),
		};
		var shimmer = Motion.ShimmerLine(Theme.BrandColor);
		shimmer.Height = 2;
		_track = new Border
		{
			Height = 6,
			Background = Theme.Card,
			CornerRadius = new CornerRadius(3),
			Margin = new Thickness(0, 6, 0, 0),
			Child = new Grid
			{
				Children =
				{
					_fill,
					shimmer,
				},
			},
		};
		// The fill width is computed from the track's ActualWidth, so it is repainted on every
		// resize to stay proportional.
		_track.SizeChanged += (_, _) => PaintBar();
		_steps = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 22) };
		_heroHost = new Grid { Height = 176, Margin = new Thickness(0, 0, 0, 8) };
		_rings = new SetupHero();
		_checks = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
		_points = new StackPanel { Margin = new Thickness(0, 14, 0, 0), Visibility = Visibility.Collapsed };
		_accept = new CheckBox { Content = "Okudum, kabul ediyorum", Foreground = Theme.Text, Margin = new Thickness(0, 16, 0, 0), Visibility = Visibility.Collapsed };
		// Ticking or clearing the box re-evaluates whether Continue is enabled on the agreement
		// page.
		_accept.Checked += (_, _) => RefreshButtons();
		_accept.Unchecked += (_, _) => RefreshButtons();
		_back = Theme.Plain("Geri", Theme.Text, Theme.Ghost, Theme.GhostHover, 10);
		_back.Click += (_, _) => Move(-1);
		_next = Theme.Plain("Devam", Theme.BrandInk, Theme.Brand, Theme.BrandHover, 10);
		// Both buttons route through Move, which decides whether a click pages, installs, closes
		// or cancels.
		_next.Click += (_, _) => Move(1);
		var close = new Button
		{
			Width = 40,
			Height = 32,
			Content = "\uE8BB",
			FontFamily = Theme.Icons,
			FontSize = 10,
			Foreground = Theme.Muted,
			Background = Brushes.Transparent,
			BorderThickness = new Thickness(0),
			HorizontalAlignment = HorizontalAlignment.Right,
			Cursor = Cursors.Hand,
			Template = Theme.HoverTemplate(Theme.Danger, 8, false),
		};
		WindowChrome.SetIsHitTestVisibleInChrome(close, true);
		close.Click += (_, _) =>
		{
			// A click while the install runs is ignored, so the window cannot be dismissed in the
			// middle of it.
			if (!_busy)
			{
				DialogResult = false;
				Close();
			}
		};
		// Alt+F4 and the system menu are held back the same way.
		Closing += (_, e) => e.Cancel = _busy;
		// The caption ignores hit testing so that clicks fall through to the chrome drag area.
		var caption = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(20, 0, 0, 0),
			IsHitTestVisible = false,
		};
		caption.Children.Add(new Image
		{
			Source = Theme.Logo("logo.png"),
			Width = 16,
			Height = 16,
			Margin = new Thickness(0, 0, 8, 0),
		});
		caption.Children.Add(new TextBlock
		{
			Text = "Örnek Yazılım · Virüs Temizleme",
			Foreground = Theme.Muted,
			FontSize = 12,
			VerticalAlignment = VerticalAlignment.Center,
		});
		var header = new Grid { Height = 42 };
		header.Children.Add(caption);
		header.Children.Add(close);

		// These builders fill panels created above, before those panels are placed in the layout.
		BuildSteps();
		BuildHero();
		BuildPoints();

		// Every page reuses these same children and ShowPage only toggles their visibility and
		// text, so nothing here is rebuilt when the page changes.
		_copy = new StackPanel();
		_copy.Children.Add(_kicker);
		_copy.Children.Add(_title);
		_copy.Children.Add(_body);
		_copy.Children.Add(_points);
		_copy.Children.Add(_accept);
		_copy.Children.Add(_checks);
		// The percent label is docked right and added first, so the status text takes the
		// remaining width.
		var status = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
		DockPanel.SetDock(_percent, Dock.Right);
		status.Children.Add(_percent);
		status.Children.Add(_status);
		_copy.Children.Add(status);
		_copy.Children.Add(_track);

		var actions = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			HorizontalAlignment = HorizontalAlignment.Right,
			Margin = new Thickness(0, 20, 0, 0),
		};
		_back.Margin = new Thickness(0, 0, 8, 0);
		actions.Children.Add(_back);
		actions.Children.Add(_next);

		// The last child of a DockPanel fills the leftover space, so _copy is added after the
		// docked parts and sits between the steps and hero above and the actions below.
		var body = new DockPanel();
		DockPanel.SetDock(_steps, Dock.Top);
		DockPanel.SetDock(_heroHost, Dock.Top);
		DockPanel.SetDock(actions, Dock.Bottom);
		body.Children.Add(_steps);
		body.Children.Add(_heroHost);
		body.Children.Add(actions);
		body.Children.Add(_copy);

		var surface = new Border
		{
			Background = Theme.Bg,
			BorderBrush = Theme.Line,
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(20),
			Child = new DockPanel
			{
				Children =
				{
					header,
					new Border { Padding = new Thickness(32, 12, 32, 24), Child = body },
				},
			},
		};
		DockPanel.SetDock(header, Dock.Top);
		Content = surface;
		// The first page is rendered once the window has loaded, after the whole tree has been
		// assembled.
		Loaded += (_, _) => ShowPage();
	}

	/// <summary>
	/// True when setup was never recorded or the ADB check fails, so the wizard returns if the tool
	/// is later missing despite an earlier completion.
	/// </summary>
	public static bool ShouldRun() => !ServiceStore.SetupComplete || !SetupKit.AdbReady();

	private void BuildHero()
	{
		var logo = new Image
		{
			Source = Theme.Logo("logo.png"),
			Width = 46,
			Height = 46,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
		};
		RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
		_rings.HorizontalAlignment = HorizontalAlignment.Center;
		_heroHost.Children.Add(_rings);
		_heroHost.Children.Add(logo);
		Motion.Pulse(logo);
	}

	/// <summary>
	/// Four labels tagged 0 to 3 alternate with three connector borders; PaintSteps tells them
	/// apart by type and Tag.
	/// </summary>
	private void BuildSteps()
	{
		string[] names = { "Karşılama", "Onay", "Hazırlık", "Bitti" };
		for (var index = 0; index < names.Length; index++)
		{
			if (index > 0)
			{
				_steps.Children.Add(new Border { Width = 36, Height = 1, Background = Theme.Line, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0), Opacity = 0.7 });
			}
			_steps.Children.Add(new TextBlock { Text = names[index], FontSize = 12, Foreground = Theme.Muted, VerticalAlignment = VerticalAlignment.Center, Tag = index });
		}
	}

	private void BuildPoints()
	{
		foreach (var (title, body) in LicenseCopy.Points)
		{
			var head = new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Foreground = Theme.Text, FontSize = 13 };
			var note = new TextBlock { Text = body, Margin = new Thickness(0, 2, 0, 0), Foreground = Theme.Muted, FontSize = 12.5, LineHeight = 20, TextWrapping = TextWrapping.Wrap };
			var row = new Border { BorderBrush = Theme.Line, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 10, 0, 10), Child = new StackPanel { Children = { head, note } } };
			_points.Children.Add(row);
		}
	}

	private void PaintSteps()
	{
		// While busy the highlight is pinned to step 2. Example: with mark 2, labels 0 and 1 use
		// Text, label 2 uses Brand, label 3 stays Muted, and every connector turns Brand because
		// mark is above 0.
		var mark = _busy ? 2 : _page;
		foreach (var child in _steps.Children)
		{
			if (child is TextBlock text && text.Tag is int number)
			{
				var current = number == mark;
				text.Foreground = current ? Theme.Brand : number < mark ? Theme.Text : Theme.Muted;
				text.FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal;
			}
			else if (child is Border line)
			{
				line.Background = mark > 0 ? Theme.Brand : Theme.Line;
			}
		}
	}

	private void Move(int delta)
	{
		// While busy a forward click does nothing and a back click cancels the token given to
		// RunAsync; InstallAsync reports an OperationCanceledException as a stopped run.
		if (_busy)
		{
			if (delta < 0)
			{
				_work?.Cancel();
			}
			return;
		}
		// This repeats the disabled state of Continue, so a forward move cannot pass the agreement
		// page unticked.
		if (_page == 1 && delta > 0 && _accept.IsChecked != true)
		{
			return;
		}
		if (_page == 2 && delta > 0)
		{
			// Forward from the preparation page starts the install instead of changing page;
			// InstallAsync catches its own failures.
			_ = InstallAsync();
			return;
		}
		if (_page == 3 && delta > 0)
		{
			// The final forward click closes the window with a true dialog result.
			DialogResult = true;
			Close();
			return;
		}
		_dir = delta;
		// For example, _page 1 with delta -1 gives 0, and the clamp stops any step from going
		// below 0 or above 3.
		_page = Math.Clamp(_page + delta, 0, 3);
		ShowPage();
	}

	private void ShowPage()
	{
		// The hero is 176 high on the welcome and done pages and while busy; otherwise its height
		// is 0 and it is collapsed.
		_heroHost.Height = _page == 0 || _busy || _page == 3 ? 176 : 0;
		_heroHost.Visibility = _page == 0 || _page == 3 || _busy ? Visibility.Visible : Visibility.Collapsed;
		_points.Visibility = _page == 1 ? Visibility.Visible : Visibility.Collapsed;
		_accept.Visibility = _page == 1 ? Visibility.Visible : Visibility.Collapsed;
		_checks.Visibility = _page == 2 && !_busy ? Visibility.Visible : Visibility.Collapsed;
		_status.Visibility = _page == 2 || _page == 3 || _busy ? Visibility.Visible : Visibility.Collapsed;
		_track.Visibility = _busy ? Visibility.Visible : Visibility.Collapsed;
		_percent.Visibility = _busy ? Visibility.Visible : Visibility.Collapsed;
		// Ring speed is 2.4 while busy, 0.55 when done and 1 otherwise; InstallAsync and Fail set
		// the same values directly.
		_rings.Spin = _busy ? 2.4 : _page == 3 ? 0.55 : 1;
		_kicker.Text = _page switch { 0 => "ÖRNEK YAZILIM", 1 => "KULLANIM", 2 => "HAZIRLIK", _ => "TAMAM" };
		_title.Text = _page switch
		{
			0 => "Telefonunuz güvende olsun",
			1 => "Kısa ve net kurallar",
			2 => "Bilgisayar bir kez hazırlanır",
			_ => "Artık taramaya geçebilirsiniz",
		};
		_body.Text = _page switch
		{
			0 => "Kabloyu taktığınızda programın telefonu görmesi için bağlantı aracı bu bilgisayara yerleştirilir. Sizden başka bir şey kurmanız istenmez.",
			1 => "Tarama sizin izninizle çalışır. Silme sizin onayınızla olur.",
			2 => "Eksik parçalar internetten alınır. Windows sürücü için bir kez onay isterse Evet demeniz yeter.",
			_ => "USB kablosunu takın. Telefonda görünen izni onaylayın. Tarama ana ekrandan başlar.",
		};
		_status.Foreground = Theme.Label;
		// The status line is empty while busy until the first progress report fills it.
		_status.Text = _page == 2 && !_busy
			? "Hazır olanlar yerinde kalır. Eksikler tamamlanır."
			: _page == 3
				? "Kurulum bitti."
				: "";
		PaintChecks();
		PaintSteps();
		RefreshButtons();
		// The entrance animations replay on every call, including the one after the install
		// finishes.
		Motion.SlideIn(_copy, _dir >= 0 ? 22 : -22, 0.45);
		Motion.FadeLater(_title, 0.04, 0.5);
		Motion.FadeLater(_body, 0.1, 0.55);
		if (_heroHost.Visibility == Visibility.Visible)
		{
			Motion.FadeLater(_heroHost, 0, 0.5);
		}
	}

	private void PaintChecks()
	{
		// The cards are cleared first, so leaving the preparation page or starting the install
		// removes them, and they are rebuilt only on page 2 while idle.
		_checks.Children.Clear();
		if (_page != 2 || _busy)
		{
			return;
		}

		var ready = SetupKit.AdbReady();
		_checks.Children.Add(CheckCard("Telefon bağlantısı", ready ? "Bu bilgisayarda hazır." : "Kurulumda indirilecek.", ready, 0.04));
		// The USB card is always shown as still to be fetched.
		_checks.Children.Add(CheckCard("USB tanıma", "Farklı marka telefonlar için sürücü.", false, 0.12));
		_checks.Children.Add(CheckCard("Tarama ekranı", SetupKit.ApkReady() ? "Programın içinde, ayrı indirme yok." : "Paket eksik.", SetupKit.ApkReady(), 0.2));
	}

	/// <summary>
	/// Builds one card with the title and detail on the left and a badge on the right; ready picks
	/// the mint Hazır badge or the USB-coloured Alınacak one, and delay staggers the fade-up, for
	/// example 0.04, 0.12 and 0.2.
	/// </summary>
	private static Border CheckCard(string title, string detail, bool ready, double delay)
	{
		var badge = new Border
		{
			CornerRadius = new CornerRadius(10),
			Padding = new Thickness(9, 3, 9, 4),
			Background = ready ? Theme.MintSurface : Theme.UsbWash,
			VerticalAlignment = VerticalAlignment.Center,
			Child = new TextBlock
			{
				Text = ready ? "Hazır" : "Alınacak",
				FontSize = 11,
				FontWeight = FontWeights.SemiBold,
				Foreground = ready ? Theme.Mint : Theme.UsbInk,
			},
		};
		var left = new StackPanel
		{
			Children =
			{
				new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Theme.Text },
				new TextBlock { Text = detail, Margin = new Thickness(0, 3, 0, 0), FontSize = 12.5, Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap },
			},
		};
		var row = new DockPanel();
		DockPanel.SetDock(badge, Dock.Right);
		row.Children.Add(badge);
		row.Children.Add(left);
		var border = new Border
		{
			Background = Theme.Card,
			CornerRadius = new CornerRadius(14),
			Padding = new Thickness(16, 13, 14, 13),
			Margin = new Thickness(0, 0, 0, 8),
			Child = row,
		};
		Motion.FadeUp(border, delay, 14);
		return border;
	}

	private void RefreshButtons()
	{
		// Back stays enabled while busy because it acts as the stop button; Continue is off while
		// busy, and on page 1 until the box is ticked.
		_back.IsEnabled = _busy || _page > 0;
		_next.IsEnabled = !_busy && (_page != 1 || _accept.IsChecked == true);
		_next.Content = _page switch
		{
			2 => "Hazırla",
			3 => "Taramaya geç",
			_ => "Devam",
		};
		_back.Content = _busy ? "Durdur" : "Geri";
		_back.Opacity = _back.IsEnabled ? 1 : 0.35;
		_next.Opacity = _next.IsEnabled ? 1 : 0.4;
	}

	private async Task InstallAsync()
	{
		// Setting busy and page 2 before ShowPage hides the check cards, shows the track and
		// percent, and pins the step highlight.
		_busy = true;
		_page = 2;
		ShowPage();
		_heroHost.Visibility = Visibility.Visible;
		_heroHost.Height = 176;
		_rings.Spin = 2.4;
		RefreshButtons();
		_work = new CancellationTokenSource();
		// Progress captures the UI thread's synchronization context at creation, so each report
		// runs on that thread and may update controls directly.
		var progress = new Progress<SetupProgress>(state =>
		{
			_kicker.Text = "HAZIRLANIYOR";
			_title.Text = state.Title;
			_status.Text = state.Detail;
			// The percent is truncated for display: 42.9 shows as 42%.
			_percent.Text = $"{(int)state.Percent}%";
			// The Tag keeps the latest percent so a resize can repaint the bar without waiting for
			// a new report.
			_fill.Tag = state.Percent;
			PaintBar();
			PaintSteps();
		});
		try
		{
			await SetupKit.RunAsync(progress, _work.Token);
			// Setup is recorded as done only when RunAsync completes without throwing.
			ServiceStore.MarkSetupDone();
			_page = 3;
			_busy = false;
			_rings.Spin = 0.55;
			ShowPage();
		}
		catch (OperationCanceledException)
		{
			// _page stays at 2, so Continue reads Hazırla again and a click retries the install.
			Fail("Hazırlık durdu. İsterseniz yeniden deneyin.", Theme.Amber);
		}
		catch (Exception ex)
		{
			// Friendly appends a hint when it recognises the message, or nothing.
			Fail("Hazırlık tamamlanamadı. İnterneti kontrol edip yeniden deneyin. " + Friendly(ex.Message), Theme.ThreatText);
		}
	}

	/// <summary>
	/// Leaves the busy state without calling ShowPage, so the title from the last progress report
	/// stays while the status line shows the error in the given colour, and the check cards stay
	/// cleared.
	/// </summary>
	private void Fail(string text, Brush color)
	{
		_busy = false;
		_rings.Spin = 1;
		_status.Foreground = color;
		_status.Text = text;
		_status.Visibility = Visibility.Visible;
		_track.Visibility = Visibility.Collapsed;
		_percent.Visibility = Visibility.Collapsed;
		RefreshButtons();
		PaintSteps();
	}

	private static string Friendly(string message)
	{
		// A message containing onay in any case, or the marker 1223, gets the hint to approve the
		// Windows prompt.
		if (message.Contains("onay", StringComparison.OrdinalIgnoreCase) || message.Contains("1223"))
		{
			return "Windows penceresinde Evet demeniz gerekir.";
		}
		if (message.Contains("APK", StringComparison.OrdinalIgnoreCase))
		{
			return "Program dosyaları eksik görünüyor.";
		}
		// With no match the base message is shown as it is, followed by an empty hint.
		return "";
	}

	private void PaintBar()
	{
		// A missing Tag, or one that is not a double, counts as 0 percent.
		var percent = _fill.Tag is double value ? value : 0;
		// Example: a 400-wide track at 37.5 percent gives 150; at 0 the floor keeps a 6-wide stub,
		// and values above 100 are capped at the full width.
		var width = Math.Max(6, _track.ActualWidth * Math.Clamp(percent / 100, 0, 1));
		// The animation starts from the rendered width, or from Width (0) before the first layout,
		// so each new report continues from where the bar currently is.
		_fill.BeginAnimation(WidthProperty, Motion.Smooth(_fill.ActualWidth > 0 ? _fill.ActualWidth : _fill.Width, width, 0.32));
	}
}
