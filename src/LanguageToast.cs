using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace CalbeRen.App;

/// <summary>
/// A small, non-activating, fading pill that flashes the name of a dictation language.
/// ALWAYS a <see cref="Window"/>, never a popup: a pill must not take focus
/// (so the paste still lands in the app being dictated into) and must sit above
/// other windows.
/// Centered horizontally, just above the HUD pill.
/// </summary>
public static class LanguageToast
{
    private static Window? _window;
    private static DispatcherTimer? _timer;

    /// <summary>
    /// Show the pill with <paramref name="text"/> (Dispatcher-safe; no-op off a WPF app),
    /// then fade it out after a beat.
    /// </summary>
    public static void Show(string text)
    {
        var app = Application.Current;
        if (app is null) return;
        // Invoke is synchronous, so the caller waits until the pill is updated.
        app.Dispatcher.Invoke(() =>
        {
            // A single window is reused for all calls and only its content is replaced.
            _window ??= CreateWindow();
            var label = new TextBlock
            {
                Text = "🌐  " + text,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Resource references resolve from application resources and follow theme changes.
            label.SetResourceReference(TextBlock.ForegroundProperty, "Text");
            var pill = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 10, 16, 10),
                BorderThickness = new Thickness(1),
                Child = label
            };
            pill.SetResourceReference(Border.BackgroundProperty, "PopupSurface");
            pill.SetResourceReference(Border.BorderBrushProperty, "Line");
            _window.Content = pill;

            if (!_window.IsVisible) _window.Show();
            // Size to content first, then bottom-center it just above the HUD pill.
            _window.UpdateLayout();
            var area = SystemParameters.WorkArea;
            _window.Left = area.Left + (area.Width - _window.ActualWidth) / 2;
            // The offset of 120 places this pill above the HUD, which sits 48 above the work-area
            // bottom.
            _window.Top = area.Bottom - _window.ActualHeight - 120;

            // The previous timer is stopped so that an earlier tick cannot hide freshly shown
            // text. Each call therefore restarts the full 1.2 s.
            _timer?.Stop();
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
            _timer.Tick += (_, _) =>
            {
                _timer?.Stop();
                _window?.Hide();
            };
            _timer.Start();
        });
    }

    private static Window CreateWindow()
    {
        return new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            Topmost = true,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            ShowActivated = false,
            Focusable = false,
            IsHitTestVisible = false,
        };
    }
}
