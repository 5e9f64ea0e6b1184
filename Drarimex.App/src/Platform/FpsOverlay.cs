/*
 * Shows a small topmost readout of frame rate and GPU temperature and load while a game is
 * playing, and sample numbers during a six-second preview. A one-second timer redraws it from the
 * session service. The window is hidden when the overlay is disabled or nothing is shown, created
 * on first need, and moved into the chosen corner on every tick. Its extended style is changed
 * once its handle exists, so clicks pass through and it never takes focus.
 */
namespace Drarimex.App.Platform;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Drarimex.Core.Localization;
using Drarimex.Core.Sensors;

/// <summary>The FPS/GPU readout in a screen corner while playing, drawn over the game in its own window: topmost, unfocusable, and click-through, so the game never loses its mouse or its keyboard to it.</summary>
public sealed class FpsOverlay
{
	/// <summary>
	/// Extended style flags combined in Create; GwlExStyle selects the extended-style slot for
	/// GetWindowLong and SetWindowLong.
	/// </summary>
	private const int GwlExStyle = -20, WsExTransparent = 0x20, WsExLayered = 0x80000, WsExToolWindow = 0x80, WsExNoActivate = 0x08000000;

	private readonly GameSessionService _sessions;
	/// <summary>
	/// Both callbacks are read on every tick, so a settings change applies within a second without
	/// rebuilding the overlay.
	/// </summary>
	private readonly Func<bool> _enabled;
	private readonly Func<OverlayCorner> _corner;
	private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
	private Window? _window;
	/// <summary>
	/// Assigned only in Create, which Update always runs before setting them.
	/// </summary>
	private TextBlock _fps = null!, _fpsUnit = null!, _gpu = null!, _note = null!;
	private DateTime _previewUntil;

	public FpsOverlay(GameSessionService sessions, Func<bool> enabled, Func<OverlayCorner> corner)
	{
		_sessions = sessions;
		_enabled = enabled;
		_corner = corner;
		_timer.Tick += (_, _) => Update();
		_timer.Start();
	}

	public void Preview()
	{
		// The timer keeps calling Update, which hides the window again once this deadline passes
		// unless a game is playing.
		_previewUntil = DateTime.Now.AddSeconds(6);
		Update();
	}

	private void Update()
	{
		bool preview = DateTime.Now < _previewUntil;
		bool playing = _sessions.Playing != null;
		// Hidden rather than closed, so the same window is reused the next time.
		if (!_enabled() || (!playing && !preview)) { _window?.Hide(); return; }
		_window ??= Create();
		// Without a game, only preview gets this far, so the frame rate shows 144 and no
		// missing-fps note appears.
		double? fps = playing ? _sessions.CurrentFps : 144;
		GpuReading? gpu = playing ? _sessions.LastReading?.Gpu : new GpuReading(62, null, null, null, null, 78, null, GpuLimit.None);
		// A null frame rate shows a dash; otherwise it's rounded to whole frames, so 59.6 shows as
		// 60.
		_fps.Text = fps is { } f ? f.ToString("0") : "–";
		string? why = playing ? _sessions.NoFpsReason : null;
		_note.Text = why == null ? "" : Translator.T(why);
		_note.Visibility = why == null ? Visibility.Collapsed : Visibility.Visible;
		_fpsUnit.Visibility = Visibility.Visible;
		// With no temperature yet, the translated waiting text is shown; the load is appended only
		// when present, so 65.4 °C and 90 % show as "GPU 65°C · 90%".
		_gpu.Text = gpu is { TempC: { } t } ? $"GPU {t:0}°C" + (gpu.UsePercent is { } u ? $" · {u:0}%" : "") : Translator.T("Reading…");
		Place(_window);
		if (!_window.IsVisible) _window.Show();
	}

	private void Place(Window w)
	{
		Rect work = SystemParameters.WorkArea;
		w.UpdateLayout();
		// Before the first layout the size can be zero, so fallback sizes of 112 by 45 keep the
		// window inside the work area.
		double width = w.ActualWidth > 0 ? w.ActualWidth : 112, height = w.ActualHeight > 0 ? w.ActualHeight : 45;
		OverlayCorner c = _corner();
		// Keeps an 18-unit margin from the chosen edges: bottom right on a 1920-wide work area
		// with a 112-wide window puts Left at 1920 − 112 − 18 = 1790.
		w.Left = c is OverlayCorner.TopLeft or OverlayCorner.BottomLeft ? work.Left + 18 : work.Right - width - 18;
		w.Top = c is OverlayCorner.TopLeft or OverlayCorner.TopRight ? work.Top + 18 : work.Bottom - height - 18;
	}

	private Window Create()
	{
		// FindResource throws when a key is missing, so the application resources must define
		// Gold, GoldLight and Serif.
		Brush gold = (Brush)Application.Current.FindResource("Gold"),
			bright = (Brush)Application.Current.FindResource("GoldLight");
		FontFamily serif = (FontFamily)Application.Current.FindResource("Serif");
		_fps = new TextBlock { FontFamily = serif, FontSize = 30, FontWeight = FontWeights.Medium, Foreground = bright, VerticalAlignment = VerticalAlignment.Bottom };
		_fpsUnit = new TextBlock { Text = "FPS", FontSize = 11, Foreground = gold, Margin = new Thickness(6, 0, 0, 6), VerticalAlignment = VerticalAlignment.Bottom };
		_gpu = new TextBlock { FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(163, 158, 147)), Margin = new Thickness(0, 0, 0, 0) };
		_note = new TextBlock { FontSize = 10.5, Foreground = gold, Margin = new Thickness(0, 3, 0, 0), Visibility = Visibility.Collapsed };
		Canvas mark = new() { Width = 26, Height = 26, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top };
		mark.Children.Add(new Path { Data = Geometry.Parse("M12.65,2.01 A11,11 0 1 0 23.29,16.90 A9.2,9.2 0 1 1 12.65,2.01 Z"), Stroke = gold, StrokeThickness = 1.2 });
		mark.Children.Add(new Path { Data = Geometry.Parse("M19.6,5 L20.05,7.15 L22.2,7.6 L20.05,8.05 L19.6,10.2 L19.15,8.05 L17,7.6 L19.15,7.15 Z"), Fill = bright });
		StackPanel text = new();
		StackPanel row = new() { Orientation = Orientation.Horizontal };
		row.Children.Add(_fps);
		row.Children.Add(_fpsUnit);
		text.Children.Add(row);
		text.Children.Add(_gpu);
		text.Children.Add(_note);
		StackPanel all = new() { Orientation = Orientation.Horizontal };
		all.Children.Add(mark);
		all.Children.Add(text);
		Window w = new()
		{
			WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
			Topmost = true, ShowInTaskbar = false, ShowActivated = false, Focusable = false,
			ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.WidthAndHeight, Title = "Drarimex FPS overlay",
			Content = new Border
			{
				Background = new SolidColorBrush(Color.FromArgb(217, 7, 7, 8)),
				BorderBrush = new SolidColorBrush(Color.FromArgb(102, 200, 180, 138)), BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 8, 18, 10), Child = all,
				LayoutTransform = new ScaleTransform(0.75, 0.75)
			}
		};
		// The extended style can be set only once a native handle exists, so it's applied in
		// SourceInitialized; WsExTransparent passes clicks through and WsExNoActivate keeps focus
		// with the game.
		w.SourceInitialized += (_, _) =>
		{
			IntPtr handle = new WindowInteropHelper(w).Handle;
			int style = GetWindowLong(handle, GwlExStyle);
			SetWindowLong(handle, GwlExStyle, style | WsExTransparent | WsExLayered | WsExToolWindow | WsExNoActivate);
		};
		return w;
	}

	[System.Runtime.InteropServices.DllImport("user32.dll")]
	private static extern int GetWindowLong(IntPtr hWnd, int index);

	[System.Runtime.InteropServices.DllImport("user32.dll")]
	private static extern int SetWindowLong(IntPtr hWnd, int index, int value);
}
