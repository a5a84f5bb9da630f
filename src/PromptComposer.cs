/*
 * A WPF window built entirely in code that collects one free-form instruction and reports exactly
 * one outcome. The constructor assembles the card, text box, placeholder and run button. ShowAt
 * then positions the window on the virtual screen and pulls keyboard focus into the box. Enter,
 * the run button, Esc and loss of activation all lead to Submit or Cancel. Both set _finished
 * before closing, so a later Deactivated can't fire a second callback, and CloseQuietly sets the
 * same flag without reporting anything. OnSourceInitialized adjusts the native window once its
 * handle exists.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using CalbeRen.Platform;

namespace CalbeRen.App;

/// <summary>
/// The bubble's reply box — a small floating window next to the bubble where the user writes a free-form
/// instruction (e.g. "make it shorter", "give me a prompt to write a test"). Enter submits, Esc cancels,
/// and clicking away cancels while handing back whatever was typed.
///
/// <para>Styled in the warm-dusk palette: slate ink on a cream card with an amber accent. The window is
/// borderless, topmost and marked as a tool window once its handle exists.</para>
/// </summary>
internal sealed class PromptComposer : Window

{
	/// <summary>
	/// Index passed to GetWindowLong/SetWindowLong to read and write the extended window style.
	/// </summary>
	private const int GWL_EXSTYLE = -20;
	/// <summary>
	/// Extended style bit for a tool window, which also keeps the window out of the Alt+Tab list.
	/// </summary>
	private const int WS_EX_TOOLWINDOW = 0x80;

	/// <summary>DWM corner preference for this window (33) and the "round" value (2). Rounds the corners of an
	/// otherwise-square borderless window on Windows 11.</summary>
	private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
	private const int DWMWCP_ROUND = 2;
	private const double CornerRadiusPx = 10;
	/// <summary>
	/// P/Invokes for the window style, the foreground handoff and the DWM attribute below; their
	/// return values are not checked.
	/// </summary>
	[DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
	[DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
	[DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
	[DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
	[DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
	[DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
	[DllImport("user32.dll")] private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
	[DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

	// Theme palette: warm dusk slate ink, cream card, amber accent.
	private static readonly FontFamily UiFont = new("Segoe UI");
	/// <summary>
	/// A comma-separated WPF family list: the second font is used as a fallback when the first
	/// lacks a glyph or isn't installed.
	/// </summary>
	private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
	private static readonly SolidColorBrush Ink = Frozen(0x0F, 0x17, 0x2A);				// slate text
	private static readonly SolidColorBrush InkSoft = Frozen(0x6B, 0x72, 0x80);
	private static readonly SolidColorBrush Accent = Frozen(0xB4, 0x53, 0x09);			// amber
	private static readonly SolidColorBrush Hairline = Frozen(0x6B, 0x92, 0x40, 0x0E);	// faint warm hairline (42%)
	private static readonly SolidColorBrush FieldFill = Frozen(0x8C, 0xFF, 0xFF, 0xFF);	// translucent cream field
	/// <summary>
	/// 0x22 is 34 of 255, roughly 13%; the run button's hover tint doubles this to 0x44.
	/// </summary>
	private static readonly SolidColorBrush AccentTint = Frozen(0x22, 0xB4, 0x53, 0x09); // amber ~13%
	private static readonly SolidColorBrush CardFill = Frozen(0xFF, 0xFF, 0xFA, 0xD8);	// cream card #FFFFFAD8
	/// <summary>
	/// Fixed width, also used by ShowAt to keep the window inside the right edge of the virtual
	/// screen.
	/// </summary>
	private const double BoxWidth = 330;

	private readonly TextBox _box;
	private readonly TextBlock _hint;							// "Tell DicText what to do…" placeholder, shown while the box is empty
	private readonly Action<string> _onSubmit;
	private readonly Action<bool, string> _onCancel;			// (clickedAway, currentText) — text kept so a click-outside-with-text still hands back what you typed
	private bool _finished;										// guards against a second close/submit (deactivate fires after Submit closes the box)

	/// <summary>
	/// seed may be null and then shows as empty text. The handlers are only stored here, and at
	/// most one of them runs per composer.
	/// </summary>
	public PromptComposer(string seed, Action<string> onSubmit, Action<bool, string> onCancel)
	{
		_onSubmit = onSubmit;
		_onCancel = onCancel;

		// Borderless, topmost, no taskbar button; height sized to its content.
		WindowStyle = WindowStyle.None;
		AllowsTransparency = false;							// card paints its own cream background
		Background = CardFill;								// never shows-through-to-black at the rounded edge
		ShowInTaskbar = false;
		Topmost = true;
		ResizeMode = ResizeMode.NoResize;
		// Only height follows the content, so with the width fixed, wrapping text grows the window
		// downward until the box reaches its MaxHeight.
		SizeToContent = SizeToContent.Height;
		Width = BoxWidth;
		FontFamily = UiFont;

		// Display-mode text formatting with ClearType, plus layout rounding and pixel snapping so stems land
		// on whole pixels.
		UseLayoutRounding = true;
		SnapsToDevicePixels = true;
		TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
		TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);

		// AcceptsReturn is false, but Enter never reaches the box anyway, because OnBoxKeyDown
		// handles it in the preview phase.
		_box = new TextBox
		{
			FontFamily = UiFont,
			FontSize = 13,
			Foreground = Ink,						// slate text on the cream field
			Background = Brushes.Transparent,		// the bordered field underneath provides the background
			BorderThickness = new Thickness(0),
			Padding = new Thickness(8, 5, 8, 5),
			AcceptsReturn = false,
			TextWrapping = TextWrapping.Wrap,		// long instructions wrap instead of clipping
			MaxHeight = 76,							// grows to ~3 lines, then caps
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			VerticalContentAlignment = VerticalAlignment.Top,
			Text = seed ?? ""
		};
		// Selecting the seed here and again in ShowAt means the first keystroke replaces it.
		_box.SelectAll();
		_box.PreviewKeyDown += OnBoxKeyDown;
		// Every edit re-evaluates whether the placeholder shows.
		_box.TextChanged += (_, _) => UpdateHint();

		// A soft hint, shown behind the box while it's empty — not real text (the user hasn't typed anything).
		_hint = new TextBlock
		{
			Text = "Tell DicText what to do…",
			FontFamily = UiFont,
			FontSize = 13,
			Foreground = InkSoft,					// muted slate, not the amber accent
			Margin = new Thickness(9, 5, 0, 0),		// mirrors the box's left padding + top inset
			VerticalAlignment = VerticalAlignment.Top,
			IsHitTestVisible = false
		};

		// A single-cell Grid places the box and the placeholder in the same spot; the placeholder
		// ignores hit testing, so clicks fall through to the box.
		var stack = new Grid();
		stack.Children.Add(_box);
		stack.Children.Add(_hint);													// layered over the box; vanishes once you type

		// The writing field itself — a translucent cream box with a warm hairline rim; the amber wand sits
		// just left of it.
		var field = new Border
		{
			Background = FieldFill,
			BorderBrush = Hairline,
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(7),
			Child = stack
		};
		var wandBadge = new Border			// small amber-tinted badge holding the wand glyph
		{
			Width = 22, Height = 22, CornerRadius = new CornerRadius(6),
			Background = AccentTint,
			VerticalAlignment = VerticalAlignment.Top,	// sit beside the box's top line, not down by "Enter to run"
			Margin = new Thickness(0, 3, 8, 0),
			Child = new TextBlock
			{
				Text = "\uE70F",
				FontFamily = IconFont,
				FontSize = 11,
				Foreground = Accent,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			}
		};

		// The headline action: a round amber-tinted button with a forward arrow. It fires Submit (Enter also
		// fires it, from OnBoxKeyDown); Submit closes the composer first either way, so no double-submit.
		var runAction = new Button
		{
			Content = new TextBlock
			{
				Text = "\uE72A",
				FontFamily = IconFont,
				FontSize = 11,
				Foreground = Accent,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			},
			Width = 24, Height = 24,
			Margin = new Thickness(8, 2, 0, 0),
			VerticalAlignment = VerticalAlignment.Top,
			Cursor = Cursors.Hand,
			ToolTip = "Run this instruction (Enter)",
			Style = RoundButtonStyle()
		};
		runAction.Click += (_, _) => Submit();

		// Wand badge (left) · text field (centre) · run action (right).
		var row = new Grid();
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		Grid.SetColumn(wandBadge, 0);
		Grid.SetColumn(field, 1);
		Grid.SetColumn(runAction, 2);
		row.Children.Add(wandBadge);
		row.Children.Add(field);
		row.Children.Add(runAction);

		// Left margin 31 = badge width 22 + badge right margin 8 + the field's 1-unit border,
		// lining this text up with the inside edge of the field.
		var hint = new TextBlock
		{
			Text = "Enter to run  ·  Esc to cancel",
			FontFamily = UiFont,
			FontSize = 10,
			Foreground = InkSoft,
			Margin = new Thickness(31, 3, 0, 0)
		};

		var panel = new StackPanel { Orientation = Orientation.Vertical };
		panel.Children.Add(row);
		panel.Children.Add(hint);

		// Card with a faint border — stands out whatever's behind it.
		var card = new Border
		{
			Background = CardFill,			// lighter cream card (#FFFFFAD8) — never goes black at the rounded corner
			BorderBrush = Hairline,			// faint warm hairline (42% dusk-brown)
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(CornerRadiusPx),		// matched to the DWM round below
			Padding = new Thickness(7),		// small breathing room between card edge and the box
			Child = panel
		};
		Content = card;

		// Needed for the seed, because the TextChanged handler was attached after Text was set in
		// the initializer.
		UpdateHint();

		// Submit, Cancel and CloseQuietly set _finished before closing, so a Deactivated raised
		// during close does nothing.
		Deactivated += (_, _) => Cancel(clickedAway: true);	// clicking elsewhere dismisses; hand back what's typed
	}

	/// <summary>The seed instruction for the next bubble reuse — the user's current edit, or empty.</summary>
	internal string CurrentText => _box.Text;

	/// <summary>Shows the composer near <paramref name="left"/>,<paramref name="top"/> (clamped on-screen),
	/// focuses it, and selects the whole seed so it can be replaced by typing.</summary>
	public void ShowAt(double left, double top)
	{
		// Coordinates span the whole virtual screen, covering all monitors.
		double vl = SystemParameters.VirtualScreenLeft, vt = SystemParameters.VirtualScreenTop;
		double vw = SystemParameters.VirtualScreenWidth, vh = SystemParameters.VirtualScreenHeight;
		// Left is clamped to [screen left, screen right − 330]; top is only kept from going above
		// the screen at this point.
		Left = Math.Max(vl, Math.Min(left, vl + vw - BoxWidth));
		Top = Math.Max(vt, top);
		// Show runs before the flip check so ActualHeight holds a real value. For example, on a
		// screen 1080 tall with top 1000 and height 100, 1100 exceeds 1080, so Top becomes 1000 −
		// 100 − 12 = 888.
		Show();

		// Flip above the anchor if it runs off the bottom edge.
		if (Top + ActualHeight > vt + vh) Top = Math.Max(vt, top - ActualHeight - 12);

		// Activate the window and force it into the foreground so keystrokes land in the box.
		Activate();
		// Keyboard focus and the seed selection are applied only after the window has been brought
		// forward.
		ForceForeground();
		_box.Focus();
		Keyboard.Focus(_box);
		_box.SelectAll();
		Diag.Log($"[bubble] prompt box opened at {Left:F0},{Top:F0}");
	}

	/// <summary>
	/// Runs in the preview phase, before the TextBox sees the key; setting Handled keeps Enter and
	/// Esc from reaching it. All other keys pass through.
	/// </summary>
	private void OnBoxKeyDown(object? sender, KeyEventArgs e)
	{
		if (e.Key == Key.Enter)
		{
			e.Handled = true;
			Submit();
		}
		else if (e.Key == Key.Escape)
		{
			e.Handled = true;
			Cancel(clickedAway: false);
		}
	}

	private void Submit()
	{
		// Trimming makes whitespace-only input count as empty; it goes through Cancel(false),
		// which hands back an empty string.
		var text = _box.Text.Trim();
		if (text.Length == 0) { Cancel(clickedAway: false); return; }
		// Checked after the empty test, but Cancel has its own guard, so either path fires at most
		// one handler.
		if (_finished) return;
		_finished = true;
		Diag.Log($"[bubble] prompt box submitted ({text.Length} chars)");
		Close();														// close first so the editor takes back focus before the submit handler runs
		// The handler receives the trimmed text.
		_onSubmit(text);
	}

	/// <summary>Closes the box without firing its submit or cancel handler, discarding the typed text.</summary>
	public void CloseQuietly()
	{
		_finished = true;				// suppress the Deactivated → Cancel that Close() triggers
		// Any exception from Close is swallowed, so this never throws to the caller.
		try { Close(); } catch { }
	}

	/// <summary>Closes the composer. <paramref name="clickedAway"/> means focus left to another window (the user
	/// clicked elsewhere); Esc passes false. The trimmed current text is handed to the cancel handler in both
	/// cases so it can decide what to do with it.</summary>
	private void Cancel(bool clickedAway)
	{
		if (_finished) return;
		_finished = true;
		// Trimmed as in Submit, so the handler receives whitespace-only input as an empty string.
		var text = _box.Text.Trim();
		Diag.Log($"[bubble] prompt box cancelled (clickedAway={clickedAway}, {text.Length} chars kept)");
		Close();
		// Runs after Close, as in Submit, so the handler sees the window already closed.
		_onCancel(clickedAway, text);
	}

	/// <summary>
	/// Uses the untrimmed length, so a typed space already hides the placeholder.
	/// </summary>
	private void UpdateHint() => _hint.Visibility = _box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

	/// <summary>
	/// Once the window handle exists, adds <c>WS_EX_TOOLWINDOW</c> to its extended style and, on Windows 11
	/// (build 22000+), asks DWM to round its corners.
	/// </summary>
	protected override void OnSourceInitialized(EventArgs e)
	{
		base.OnSourceInitialized(e);

		// The handle first exists here, which is why the native style changes live in this
		// override and not in the constructor.
		var hwnd = new WindowInteropHelper(this).Handle;
		var exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
		// OR-ing keeps every existing extended style bit and only adds the tool-window flag.
		SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_TOOLWINDOW);

		// Ask DWM to round the corners (Windows 11).
		if (Environment.OSVersion.Version.Build >= 22000)
		{
			// The build check limits the attribute to Windows 11; the size argument 4 is the byte
			// size of the int passed by reference.
			var pref = DWMWCP_ROUND;
			DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, 4);
		}
	}

	/// <summary>Hands the window foreground focus using the <c>AttachThreadInput</c> trick: temporarily attaches
	/// this thread's input to the current foreground window's thread so <c>SetForegroundWindow</c> isn't
	/// vetoed by the foreground lock.</summary>
	private void ForceForeground()
	{
		try
		{
			var hwnd = new WindowInteropHelper(this).Handle;
			// Returns before any native call while the window still has no handle.
			if (hwnd == IntPtr.Zero) return;
			var fg = GetForegroundWindow();
			var fgThread = GetWindowThreadProcessId(fg, out _);
			var me = GetCurrentThreadId();
			// Attaching is skipped when there is no foreground thread or it is this thread; the
			// same test guards the detach, so each attach is paired with one detach.
			if (fgThread != 0 && fgThread != me) AttachThreadInput(me, fgThread, true);
			SetForegroundWindow(hwnd);
			if (fgThread != 0 && fgThread != me) AttachThreadInput(me, fgThread, false);
		}
		catch { /* best effort — Activate() still ran, so most paths still get focus */ }
	}

	/// <summary>A round button with a soft amber tint that deepens on hover, and no border.</summary>
	private static Style RoundButtonStyle()
	{
		// The template is a Border named bg holding a centred ContentPresenter; the hover trigger
		// targets bg by that name to swap its background.
		var style = new Style(typeof(Button));
		var template = new ControlTemplate(typeof(Button));
		var bg = new FrameworkElementFactory(typeof(Border), "bg");
		bg.SetValue(Border.BackgroundProperty, AccentTint);
		// Radius 12 is half of the 24-unit button, so the border draws a circle.
		bg.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
		var content = new FrameworkElementFactory(typeof(ContentPresenter));
		content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
		content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
		bg.AppendChild(content);
		template.VisualTree = bg;
		var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
		// Alpha 0x44 is twice AccentTint's 0x22, giving the deeper hover tint.
		hover.Setters.Add(new Setter(Border.BackgroundProperty, Frozen(0x44, 0xB4, 0x53, 0x09), "bg"));
		template.Triggers.Add(hover);
		style.Setters.Add(new Setter(TemplateProperty, template));
		style.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0)));
		return style;
	}

	/// <summary>
	/// Frozen brushes are immutable and usable from any thread, which lets these static brushes be
	/// shared by every composer.
	/// </summary>
	private static SolidColorBrush Frozen(byte r, byte g, byte b)
	{
		var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
		brush.Freeze();
		return brush;
	}

	/// <summary>
	/// Alpha comes first in this overload; the three-byte overload is fully opaque.
	/// </summary>
	private static SolidColorBrush Frozen(byte a, byte r, byte g, byte b)
	{
		var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
		brush.Freeze();
		return brush;
	}
}
