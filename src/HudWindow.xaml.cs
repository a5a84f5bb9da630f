/*
 * Renders a floating 22-bar level meter with a status line near the bottom centre of the screen
 * work area. When the window handle exists, it adds the no-activate, tool-window and transparent
 * styles and positions the window. Each SetLevel call scrolls the level history one slot left,
 * appends the newest level, and recolours all bars from a slowly decaying peak. ShowHud shows the
 * window without activating it.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalbeRen.App;

/// <summary>
/// The floating, always-on-top, non-focusable pill that reacts to voice.
///
/// Invariants that are easy to break:
///   - WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT must be set on the HWND.
///   - ShowActivated stays false. The target application must keep keyboard focus so the
///     clipboard paste lands in it.
/// </summary>
public partial class HudWindow : Window
{
    private const int BarCount = 22;
    private const double MaxBarHeight = 28;
    private readonly Rectangle[] _bars = new Rectangle[BarCount];
    private readonly double[] _levels = new double[BarCount];
    private static readonly Brush GoodBrush = Frozen(0x22, 0xC5, 0x5E);   // green
    private static readonly Brush FaintBrush = Frozen(0xF5, 0x9E, 0x0B); // amber
    private static readonly Brush QuietBrush = Frozen(0xEF, 0x44, 0x44); // red
    /// <summary>
    /// Smoothed peak that picks the bar colour; SetLevel raises it at once and lets it decay
    /// slowly.
    /// </summary>
    private double _peak;

    public HudWindow()
    {
        InitializeComponent();

        // Pre-create the bar pool once; updating Height is far cheaper than rebuilding elements.
        var accent = new SolidColorBrush(Color.FromRgb(0x3B, 0x82, 0xF6));
        for (var i = 0; i < BarCount; i++)
        {
            var bar = new Rectangle
            {
                Width = 3,
                Height = 3,
                RadiusX = 1.5,
                RadiusY = 1.5,
                Fill = accent,
                Margin = new Thickness(1.5, 0, 1.5, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            _bars[i] = bar;
            Bars.Children.Add(bar);
        }
    }

    #region no-activate styles

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_TRANSPARENT = 0x00000020;

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The HWND exists only from OnSourceInitialized onward, so the styles cannot be applied in
        // the constructor.
        var hwnd = new WindowInteropHelper(this).Handle;
        var exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
        // OR-ing into the current value keeps the styles WPF already set and only adds the three
        // flags.
        _ = SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT);

        PositionBottomCenter();
    }

    #endregion

    #region position / state

    private void PositionBottomCenter()
    {
        var area = SystemParameters.WorkArea;
        Left = area.Left + (area.Width - ActualWidth) / 2;
        Top = area.Bottom - ActualHeight - 48;
    }

    public void SetStatus(string text) => StatusText.Text = text;

    public void SetLevel(float level)
    {
        var clamped = Math.Clamp(level, 0f, 1f);
        // Shifts samples toward index 0 and drops the oldest; Array.Copy handles the overlapping
        // range.
        Array.Copy(_levels, 1, _levels, 0, BarCount - 1);
        _levels[BarCount - 1] = clamped;

        // Example: a peak of 0.5 followed by a level of 0.1 gives 0.45 + 0.01 = 0.46.
        _peak = clamped > _peak ? clamped : _peak * 0.9 + clamped * 0.1;

        // A peak of 0.2 or more is green, 0.07 up to 0.2 is amber, and below 0.07 is red.
        var brush = _peak >= 0.2 ? GoodBrush : _peak >= 0.07 ? FaintBrush : QuietBrush;
        for (var i = 0; i < BarCount; i++)
        {
            // Bar heights run from 3 at silence to 31 at full level.
            _bars[i].Height = 3 + _levels[i] * MaxBarHeight;
            _bars[i].Fill = brush;
        }
    }

    public void ResetMeter()
    {
        Array.Clear(_levels);
        _peak = 0;
        foreach (var bar in _bars)
            bar.Height = 3;
    }

    public void ShowHud()
    {
        // Set before every Show so the target application keeps keyboard focus.
        ShowActivated = false;
        if (!IsVisible)
            Show();
        PositionBottomCenter();
    }

    #endregion

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Frozen brushes can be shared as static fields across threads.
        brush.Freeze();
        return brush;
    }
}
