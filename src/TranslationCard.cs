using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace CalbeRen.App;

/// <summary>
/// The translation card the Translate button and the read-only globe open: a small topmost card near
/// the click with a language chip, the translation (selectable) and a Copy button. It never pastes.
/// No taskbar entry, and not activated when shown, so the app holding the selection keeps focus.
/// It closes itself: the ✕ button, Esc (once clicked into), or a newer card replacing it.
/// All members run on the UI thread.
/// </summary>
internal sealed class TranslationCard : Window
{
    // The open card; showing a new one closes it.
    private static TranslationCard? _open;

    private readonly Action<string> _onCopy;
    private readonly Button _chip;
    private readonly TextBox _body;
    private readonly Button _copy;
    private string _code = "";
    private string _translation = "";
    private int _epoch;
    private double _anchorX;
    private double _anchorY;

    /// <summary>Raised with the language code picked from the card's chip.</summary>
    public event Action<string>? LanguagePicked;

    public TranslationCard(Action<string> onCopy)
    {
        _onCopy = onCopy;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        FontFamily = new FontFamily("Segoe UI");

        _chip = new Button { Padding = new Thickness(8, 2, 8, 2), BorderThickness = new Thickness(0), Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left, ToolTip = "Translate into another language" };
        _chip.SetResourceReference(Control.ForegroundProperty, "Brand");
        _chip.SetResourceReference(Control.BackgroundProperty, "SelectionBg");
        _chip.Click += (_, _) => OpenLanguageMenu();

        var close = new Button { Content = "✕", Padding = new Thickness(6, 0, 6, 0), BorderThickness = new Thickness(0),
            Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = "Close" };
        close.SetResourceReference(Control.ForegroundProperty, "TextMuted");
        close.Click += (_, _) => Close();

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(_chip);

        _body = new TextBox
        {
            IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0),
            Background = Brushes.Transparent, FontSize = 13.5, MaxHeight = 320,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        _body.SetResourceReference(TextBoxBase.SelectionBrushProperty, "SelectionBg");

        _copy = new Button { Content = "Copy", Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(0, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right, Cursor = Cursors.Hand, IsEnabled = false };
        _copy.SetResourceReference(Control.ForegroundProperty, "Brand");
        _copy.Click += (_, _) =>
        {
            _onCopy(_translation);
            _copy.Content = "Copied";
            _copy.SetResourceReference(Control.ForegroundProperty, "Success");
        };

        var card = new Border
        {
            CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(12, 10, 12, 12),
            Margin = new Thickness(6), MinWidth = 240, MaxWidth = 440,
            Child = new StackPanel { Children = { header, _body, _copy } },
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.25 },
        };
        card.SetResourceReference(Border.BackgroundProperty, "PopupSurface");
        card.SetResourceReference(Border.BorderBrushProperty, "Line");
        Content = card;

        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        SizeChanged += (_, _) => Place();
        Closed += (_, _) => { if (_open == this) _open = null; };
    }

    /// <summary>Shows the card near a device-pixel point, translating into the given language.</summary>
    public void ShowNear(int pixelX, int pixelY, string languageName, string code)
    {
        if (_open != null && _open != this) _open.Close();
        _open = this;
        ShowTranslating(languageName, code);
        // The anchor is set before and after Show: the card's own screen may have another DPI.
        void Anchor()
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            _anchorX = pixelX / dpi.DpiScaleX;
            _anchorY = pixelY / dpi.DpiScaleY;
        }
        Anchor();
        Show();
        Anchor();
        UpdateLayout();
        Place();
    }

    public void ShowTranslating(string languageName, string code)
    {
        SetLanguage(languageName, code);
        ShowText($"Translating into {languageName}…", false);
    }

    /// <summary>Shows the translation, selectable, and enables Copy.</summary>
    public void ShowTranslation(string text) => ShowText(text, true);

    public void ShowError(string message) => ShowText(message, false);

    /// <summary>Relabels the chip only (the service answered in another language).</summary>
    public void SetLanguage(string languageName, string code)
    {
        _code = code;
        _chip.Content = $"🌐 {languageName} ▾";
    }

    /// <summary>Starts a request; its epoch stays current until the next one starts.</summary>
    public int BeginRequest() => ++_epoch;

    public bool IsCurrent(int epoch) => epoch == _epoch;

    private void ShowText(string text, bool isTranslation)
    {
        _translation = isTranslation ? text : "";
        _copy.IsEnabled = isTranslation;
        _copy.Content = "Copy";
        _copy.SetResourceReference(Control.ForegroundProperty, "Brand");
        _body.Text = text;
        _body.SetResourceReference(Control.ForegroundProperty, isTranslation ? "Text" : "TextMuted");
    }

    private void OpenLanguageMenu()
    {
        var menu = new ContextMenu { PlacementTarget = _chip, MaxHeight = 320 };
        foreach (var (code, label) in SettingsWindow.Languages)
        {
            var item = new MenuItem
            {
                Header = label,
                IsChecked = string.Equals(code, _code, StringComparison.OrdinalIgnoreCase),
            };
            item.Click += (_, _) => LanguagePicked?.Invoke(code);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    // 12 DIPs under the anchor, centred on it, clamped onto the virtual screen.
    private void Place()
    {
        if (!IsVisible) return;
        double vLeft = SystemParameters.VirtualScreenLeft, vTop = SystemParameters.VirtualScreenTop;
        Left = Math.Max(vLeft, Math.Min(_anchorX - ActualWidth / 2, vLeft + SystemParameters.VirtualScreenWidth - ActualWidth));
        Top = Math.Max(vTop, Math.Min(_anchorY + 12, vTop + Math.Max(0, SystemParameters.VirtualScreenHeight - ActualHeight)));
    }
}
