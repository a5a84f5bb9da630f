using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CalbeRen.Platform;

namespace CalbeRen.App;

/// <summary>
/// Quick-action row: a borderless, always-on-top pill with Fix / Improve / Translate / Custom buttons,
/// shown next to the selection. No taskbar entry, never steals focus.
///
/// In compact mode the bubble first shows only a small collapsed icon. Hovering (or clicking) it
/// expands the full button row, which collapses back a moment after the cursor leaves.
///
/// All members are expected to run on the UI thread.
/// </summary>
internal sealed class BubbleWindow : Window
{
    private readonly Action<BubbleAction> _onAction;
    private readonly Action _onMute;
    private readonly Func<IReadOnlyList<(string Name, string Body)>> _getCustomPrompts;
    private readonly Action<string> _onCustom;
    private readonly Action<Point> _onTypePrompt;

    private readonly StackPanel _buttonRow;
    private readonly Button _fixButton;
    private readonly Button _improveButton;
    private readonly Button _translateButton;
    private readonly Border _translateBadge;
    private readonly TextBlock _translateBadgeText;
    private readonly Border _translateDivider;
    private readonly Button _customButton;
    private readonly Border _customDivider;
    private readonly Button _muteButton;
    private readonly Border _langChip;
    private readonly Border _langChipDivider;
    private readonly TextBlock _langChipText;
    private readonly TextBlock _status;
    private readonly Grid _top;
    private readonly Border _collapsedIcon;
    private readonly UIElement _badgeGlyph;
    private readonly UIElement _translateGlyph;
    private readonly Border _card;

    // readOnlyIcon
    private bool _readOnlyIcon;
    private Action? _onReadOnlyTranslate;

    // auto-collapse
    private bool _compact;
    private bool _expanded = true;
    private DispatcherTimer? _collapseTimer;
    private DispatcherTimer? _autoHideTimer;
    private DispatcherTimer? _errorTimer;

    // The bubble's anchor, kept so a collapse/expand can re-seat the window around the same point.
    private double _posX;
    private double _posY;
    private bool _posBelow;

    private const int CursorClearancePx = 8;

    // Field badge: only the small icon, placed relative to a corner point instead of a selection.
    private bool _fieldBadge;
    private double _badgeCornerX;
    private double _badgeCornerY;
    private FieldBadgeAnchor _badgeAnchor;

    // Where the badge is heading, in DIPs.
    private double _badgeTargetLeft;
    private double _badgeTargetTop;
    private bool _badgeHasTarget;

    // Field badge: the window chases its target once per rendered frame instead of jumping to it.
    private bool _badgeFollowing;
    private TimeSpan _lastBadgeRender;
    private bool _haveLastRender;

    private const double BadgeFollowDeadZonePx = 2.0;
    private const double BadgeFollowSettlePx = 0.5;     // settled once within this many px
    private const double BadgeFollowTauSeconds = 0.055;
    private const double BadgeFollowSnapDistancePx = 140.0; // beyond this: snap, don't drift

    // While an action is running the menus stay closed and the row doesn't collapse.
    private bool _working;

    // Custom hover-menu state.
    private Popup? _flyout;
    private StackPanel? _flyoutList;
    private Border? _flyoutContent;
    private DispatcherTimer? _flyoutCloseTimer;

    // Win32 constants used together with SetWindowLong.
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    // The bubble's own rounded-corner radius (px).
    private const double CornerRadiusPx = 10.0;

    // Rounded corners: DwmSetWindowAttribute(DWMWA_WINDOW_CORNER_PREFERENCE, DWMWCP_ROUND) on Win11,
    // falling back to SetWindowRgn otherwise.
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int DWMWCP_ROUND = 2;
    private bool _useRegionRounding;

    // App logo, used as the collapsed badge glyph (falls back to a glyph if the pack resource is missing).
    private static ImageSource? _logoCache;
    private static bool _logoTried;

    // Destination-language picker, opened from the language chip (the leftmost item in the row).
    private Popup? _languageMenu;
    private StackPanel? _languageList;
    private Border? _languageMenuContent;
    private DispatcherTimer? _languageMenuCloseTimer;

    /// Sets the output language to the given name (from the chip's popup menu).
    public Action<string>? OnPickOutputLanguage;

    /// Asked when the picker opens for the current output language, so the right option is checked.
    public Func<string>? CurrentOutputLanguage;

    private bool _minMaxHookLogged;

    public bool IsFieldBadge => _fieldBadge;

    public bool IsReadOnlyIcon => _readOnlyIcon;

    public bool PromptBoxOpen { get; set; }

    private const string PowerGlyph = "\u23FB";      // power symbol (mute button)
    private const string FixGlyph = "\uE73E";        // CheckMark
    private const string ImproveGlyph = "\uE734";    // FavoriteStar
    private const string GlobeGlyph = "\uE774";      // Globe
    private const string CustomGlyph = "\uE8FD";     // PresetColor
    private const string ChevronGlyph = "\uE70D";    // ChevronDown

    // ---- styling ----
    private static readonly Thickness CardPadding = new(4, 2, 4, 2);
    private static readonly FontFamily UiFont = new("Segoe UI");
    private static readonly FontFamily SymbolFont = new("Segoe UI Symbol, Segoe UI");
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    private static readonly System.Windows.Media.SolidColorBrush PrimaryTextBrush = Frozen(15, 23, 42);
    private static readonly System.Windows.Media.SolidColorBrush SecondaryTextBrush = Frozen(107, 114, 128);
    private static readonly System.Windows.Media.SolidColorBrush HairlineBrush = Frozen(107, 146, 64, 14);
    private static readonly System.Windows.Media.SolidColorBrush DividerBrush = Frozen(77, 146, 64, 14);
    private static readonly System.Windows.Media.SolidColorBrush HoverFill = Frozen(28, 146, 64, 14);
    private static readonly System.Windows.Media.SolidColorBrush PressedFill = Frozen(46, 146, 64, 14);
    private static readonly System.Windows.Media.SolidColorBrush MuteHoverFill = Frozen(26, 239, 68, 68);
    private static readonly System.Windows.Media.SolidColorBrush MutePressedFill = Frozen(46, 239, 68, 68);
    private static readonly System.Windows.Media.SolidColorBrush MuteHoverTextBrush = Frozen(220, 38, 38);
    private static readonly System.Windows.Media.SolidColorBrush AccentBrush = Frozen(180, 83, 9);
    private static readonly System.Windows.Media.SolidColorBrush AccentTintBrush = Frozen(51, 180, 83, 9);
    private static readonly System.Windows.Media.SolidColorBrush AccentHoverFill = Frozen(28, 180, 83, 9);

    // ButtonStyle: flat button with a hover/press fill and a slight grow on hover.
    private static readonly System.Windows.Style ButtonStyle = BuildButtonStyle();

    // Icon buttons (the mute button): just the glyph, which grows and turns red on hover.
    private static readonly System.Windows.Style IconButtonStyle = BuildIconButtonStyle();

    // Full-width rows in the Custom and language menus.
    private static readonly System.Windows.Style FlyoutItemStyle = BuildFlyoutItemStyle();

    /// <param name="getCustomPrompts">Current saved custom prompts, for the Custom hover-menu's numbered list.</param>
    /// <param name="onCustom">Called with a saved prompt's Body when one of those rows is clicked.</param>
    /// <param name="onTypePrompt">Opens the typed-instruction box at the given screen point.</param>
    public BubbleWindow(
        Action<BubbleAction> onAction,
        Action onMute,
        Func<IReadOnlyList<(string Name, string Body)>> getCustomPrompts,
        Action<string> onCustom,
        Action<Point> onTypePrompt)
    {
        _onAction = onAction;
        _onMute = onMute;
        _getCustomPrompts = getCustomPrompts;
        _onCustom = onCustom;
        _onTypePrompt = onTypePrompt;

        WindowStyle = WindowStyle.None;
        AllowsTransparency = false;

        // Light-yellow top → light-amber bottom.
        var bubbleBrush = new System.Windows.Media.LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
        };
        bubbleBrush.GradientStops.Add(new System.Windows.Media.GradientStop(
            System.Windows.Media.Color.FromRgb(0xFF, 0xF2, 0x7A), 0.0));
        bubbleBrush.GradientStops.Add(new System.Windows.Media.GradientStop(
            System.Windows.Media.Color.FromRgb(0xFF, 0xDE, 0x3D), 1.0));
        bubbleBrush.Freeze();
        Background = bubbleBrush;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        // WPF sizes the window to its content.
        SizeToContent = SizeToContent.WidthAndHeight;
        FontFamily = UiFont;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        TextOptions.SetTextRenderingMode(this, System.Windows.Media.TextRenderingMode.ClearType);
        TextOptions.SetTextHintingMode(this, TextHintingMode.Fixed);
        SizeChanged += (_, _) => ApplyRoundedRegionIfNeeded();

        _buttonRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _fixButton = MakeButton("Fix", FixGlyph, BubbleAction.Fix, "Correct spelling, grammar and punctuation — keeps your wording");
        _improveButton = MakeButton("Improve", ImproveGlyph, BubbleAction.Improve, "Rewrite it to read clearer and more fluent");
        _translateButton = MakeButton("Translate", GlobeGlyph, BubbleAction.Translate, "Show it in your input language");
        // Short code of the translate target, shown inside the Translate button; hidden when there's none.
        _translateBadgeText = new TextBlock
        {
            FontSize = 8.5,
            FontWeight = FontWeights.Bold,
            Foreground = AccentBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _translateBadge = new Border
        {
            Child = _translateBadgeText,
            Background = AccentTintBrush,
            Padding = new Thickness(3, 0, 3, 1),
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ((StackPanel)_translateButton.Content).Children.Add(_translateBadge);

        _translateDivider = MakeDivider();
        _customButton = MakeCustomButton();
        _customDivider = MakeDivider();

        // Icon-less chip before Fix showing the destination language; clicking it opens the picker.
        _langChipText = new TextBlock
        {
            FontSize = 8.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = AccentBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _langChip = new Border
        {
            Child = _langChipText,
            Background = System.Windows.Media.Brushes.Transparent,
            Padding = new Thickness(3, 1, 2, 1),
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand,
            // Hidden until SetLanguageChip gives it a label.
            Visibility = Visibility.Collapsed,
        };
        _langChip.MouseEnter += (_, _) => { _langChip.Background = AccentTintBrush; CancelLanguageMenuClose(); };
        _langChip.MouseLeave += (_, _) => { _langChip.Background = System.Windows.Media.Brushes.Transparent; ScheduleLanguageMenuClose(); };
        _langChip.MouseLeftButtonUp += (_, _) =>
        {
            if (_languageMenu?.IsOpen == true) CloseLanguageMenu();
            else ShowLanguageMenu();
        };
        _langChipDivider = MakeDivider();
        _langChipDivider.Visibility = Visibility.Collapsed;

        _buttonRow.Children.Add(_langChip);
        _buttonRow.Children.Add(_fixButton);
        _buttonRow.Children.Add(MakeDivider());
        _buttonRow.Children.Add(_improveButton);
        _buttonRow.Children.Add(_translateDivider);
        _buttonRow.Children.Add(_translateButton);
        _buttonRow.Children.Add(_customDivider);
        _buttonRow.Children.Add(_customButton);

        var muteButton = new Button
        {
            Content = PowerGlyph,
            Foreground = SecondaryTextBrush,
            FontFamily = SymbolFont,
            FontSize = 11,
            FontWeight = FontWeights.Normal,
            Width = 20,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 0, 0),
            Opacity = 0, // revealed while the bubble is hovered — see the MouseEnter/MouseLeave handlers below
            Cursor = Cursors.Hand,
            Style = IconButtonStyle,
            ToolTip = "Turn the bubble off in this app",
        };
        _muteButton = muteButton;
        muteButton.Click += (_, _) => _onMute();
        _buttonRow.Children.Add(_muteButton);

        MouseEnter += (_, _) =>
        {
            CancelCollapse();
            CancelAutoHide();
            // Hovering expands the full row — not for the field badge or the read-only icon.
            if (_compact && !_expanded && !_fieldBadge && !_readOnlyIcon)
                Expand();
            _muteButton.Opacity = 1.0;
        };
        MouseLeave += (_, _) =>
        {
            _muteButton.Opacity = 0;
            // A field badge does not auto-collapse on mouse-leave. It collapses only through
            // CollapseFieldBadge.
            if (_compact && _expanded && !_fieldBadge)
                ScheduleCollapse();
            // The read-only icon never expands, so its auto-hide, cancelled on enter, restarts here.
            if (_readOnlyIcon) StartAutoHide();
        };

        _status = new TextBlock
        {
            Foreground = PrimaryTextBrush,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(7, 2, 7, 2),
            Visibility = Visibility.Collapsed,
        };

        _top = new Grid();
        _top.Children.Add(_buttonRow);
        _top.Children.Add(_status);

        _badgeGlyph = MakeBadgeGlyph();

        // readOnlyIcon's own collapsed-state glyph: a small globe.
        _translateGlyph = new TextBlock
        {
            Text = GlobeGlyph,
            FontFamily = IconFont,
            FontSize = 10.5,
            Foreground = AccentBrush,
            Width = 14,
            Height = 14,
            TextAlignment = TextAlignment.Center,
            Padding = new Thickness(0, 1.5, 0, 0),
        };

        // Collapsed state: just a small badge at the selection — no button row yet.
        _collapsedIcon = new Border
        {
            Background = AccentTintBrush,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand,
            Visibility = Visibility.Collapsed,
            ToolTip = "DicText — click to Fix / Improve the selection",
            Child = _badgeGlyph,
        };
        _collapsedIcon.MouseLeftButtonUp += (_, _) =>
        {
            if (_readOnlyIcon)
            {
                // The callback is read before HideBubble so the window is already gone when the
                // caller runs the translation.
                var onReadOnly = _onReadOnlyTranslate;
                HideBubble();
                onReadOnly?.Invoke();
            }
            else Expand();
        };

        var root = new StackPanel();
        root.Children.Add(_collapsedIcon);
        root.Children.Add(_top);

        _card = new Border
        {
            Background = System.Windows.Media.Brushes.Transparent,
            BorderBrush = HairlineBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(CornerRadiusPx),
            Padding = CardPadding,
            Child = root,
        };

        Content = _card;
    }

    /// <summary>
    /// The app logo mark, collapsed-badge-sized (falls back to a glyph if the pack resource isn't there).
    /// </summary>
    internal static UIElement MakeBadgeGlyph()
    {
        var logo = TryLoadLogo();
        return logo is not null
            ? new System.Windows.Controls.Image
            {
                Source = logo,
                Width = 11,
                Height = 11,
                Margin = new Thickness(1.5),
                Stretch = System.Windows.Media.Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
            }
            : new TextBlock
            {
                Text = ImproveGlyph,
                FontFamily = IconFont,
                FontSize = 12,
                Foreground = AccentBrush,
                VerticalAlignment = VerticalAlignment.Center,
            };
    }

    private static System.Windows.Media.ImageSource? TryLoadLogo()
    {
        // The outcome is cached for the process, failure included. If the resource is missing,
        // later badges go straight to the glyph without trying again.
        if (_logoTried) return _logoCache;
        _logoTried = true;
        try
        {
            var img = new System.Windows.Media.Imaging.BitmapImage();
            img.BeginInit();
            img.UriSource = new Uri("pack://application:,,,/dictext-icon.png", UriKind.Absolute);
            // OnLoad reads the pixels immediately, so the frozen image can be shared and does not
            // keep the resource stream open.
            img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            img.EndInit();
            img.Freeze();
            _logoCache = img;
        }
        catch
        {
            _logoCache = null; // running outside the bundled app — the glyph fallback applies
        }
        return _logoCache;
    }

    private Button MakeButton(string label, string glyph, BubbleAction action, string tooltip)
    {
        var glyphBlock = new TextBlock
        {
            Text = glyph,
            FontFamily = IconFont,
            FontSize = 11,
            Foreground = PrimaryTextBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0),
        };
        var labelBlock = new TextBlock
        {
            Text = label,
            FontFamily = UiFont,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = PrimaryTextBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(glyphBlock);
        content.Children.Add(labelBlock);

        var button = new Button
        {
            Content = content,
            Margin = new Thickness(1, 0, 1, 0),
            Cursor = Cursors.Hand,
            Style = ButtonStyle,
            ToolTip = tooltip,
        };
        button.Click += (_, _) => _onAction(action);
        return button;
    }

    private Button MakeCustomButton()
    {
        var glyphBlock = new TextBlock
        {
            Text = CustomGlyph,
            FontFamily = IconFont,
            FontSize = 11,
            Foreground = PrimaryTextBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0),
        };
        var labelBlock = new TextBlock
        {
            Text = "Custom",
            FontFamily = UiFont,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = PrimaryTextBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var chevron = new TextBlock
        {
            Text = ChevronGlyph,
            FontFamily = IconFont,
            FontSize = 8,
            Foreground = SecondaryTextBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 1, 0, 0),
        };
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(glyphBlock);
        content.Children.Add(labelBlock);
        content.Children.Add(chevron);

        var button = new Button
        {
            Content = content,
            Margin = new Thickness(1, 0, 1, 0),
            Cursor = Cursors.Hand,
            Style = ButtonStyle,
            ToolTip = "Type an instruction, or use one of your saved prompts",
        };

        // Hover opens; a short close-delay lets the pointer travel from the button onto the popup.
        button.MouseEnter += (_, _) => ShowFlyout();
        button.MouseLeave += (_, _) => ScheduleFlyoutClose();
        button.Click += (_, _) =>
        {
            if (_flyout?.IsOpen == true) CloseFlyout();
            else ShowFlyout();
        };
        return button;
    }

    // ----- destination-language picker -------------------------------------------------------------

    private void EnsureLanguageMenu()
    {
        if (_languageMenu is not null) return;

        _languageList = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Vertical,
            Margin = new Thickness(0, 4, 0, 4),
        };

        var scroll = new ScrollViewer
        {
            Content = _languageList,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 260,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };

        // Same cream fill + hairline border + rounded corners as the custom-prompt flyout.
        _languageMenuContent = new Border
        {
            Child = scroll,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xFA, 0xD8)),
            BorderBrush = HairlineBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(CornerRadiusPx),
            Padding = new Thickness(4, 0, 4, 0),
        };

        _languageMenu = new Popup
        {
            Child = _languageMenuContent,
            PlacementTarget = _langChip,
            Placement = PlacementMode.Bottom,
            VerticalOffset = 6,
            StaysOpen = true,
            AllowsTransparency = false,
        };
        _languageMenuContent.MouseEnter += (_, _) => CancelLanguageMenuClose();
        _languageMenuContent.MouseLeave += (_, _) => ScheduleLanguageMenuClose();
    }

    private void CancelLanguageMenuClose() => _languageMenuCloseTimer?.Stop();

    private void ScheduleLanguageMenuClose()
    {
        _languageMenuCloseTimer ??= new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(260),
        };
        // Reused timer: remove before adding so the handler is subscribed once.
        _languageMenuCloseTimer.Tick -= LanguageMenuCloseTick;
        _languageMenuCloseTimer.Tick += LanguageMenuCloseTick;
        _languageMenuCloseTimer.Stop();
        _languageMenuCloseTimer.Start();
    }

    private void LanguageMenuCloseTick(object? sender, EventArgs e)
    {
        _languageMenuCloseTimer?.Stop();
        // As with the flyout, the menu survives if the pointer reached the popup or returned to
        // the chip within 260 ms.
        if (_languageMenu is not null && !_languageMenu.IsMouseOver && !_langChip.IsMouseOver)
            CloseLanguageMenu();
    }

    private void ShowLanguageMenu()
    {
        if (_working) return;
        EnsureLanguageMenu();
        PopulateLanguageMenu();
        if (_languageMenu is not null) _languageMenu.IsOpen = true;
    }

    private void CloseLanguageMenu()
    {
        _languageMenuCloseTimer?.Stop();
        if (_languageMenu is not null) _languageMenu.IsOpen = false;
    }

    private void PopulateLanguageMenu()
    {
        if (_languageList is null) return;
        _languageList.Children.Clear();

        // If no provider is set, no row is checked.
        string current = CurrentOutputLanguage?.Invoke() ?? "";

        foreach (var (name, label) in SettingsWindow.Languages)
        {
            // Compare by name, case-insensitively.
            bool isCurrent = string.Equals(name, current, StringComparison.OrdinalIgnoreCase);
            var item = new Button
            {
                Content = new TextBlock
                {
                    Text = (isCurrent ? "✓  " : "     ") + label,
                    FontFamily = UiFont,
                    FontSize = 12.5,
                    FontWeight = isCurrent ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = isCurrent ? AccentBrush : PrimaryTextBrush,
                },
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 5, 12, 5),
                Margin = new Thickness(0, 1, 0, 1),
                MinWidth = 180,
                Cursor = Cursors.Hand,
                Style = FlyoutItemStyle,
            };
            // Each row captures its own name, so a click reports the language of that row.
            item.Click += (_, _) => { CloseLanguageMenu(); OnPickOutputLanguage?.Invoke(name); };
            _languageList.Children.Add(item);
        }
    }

    // ----- custom hover-menu (Custom button → type-row and numbered saved prompts) -------------

    private void EnsureFlyout()
    {
        if (_flyout is not null) return;

        _flyoutList = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Vertical,
            Margin = new Thickness(0, 6, 0, 6),
        };

        // Cream fill + hairline border + rounded corners.
        _flyoutContent = new Border
        {
            Child = _flyoutList,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xFA, 0xD8)),
            BorderBrush = HairlineBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(CornerRadiusPx),
            Padding = new Thickness(4, 0, 4, 0),
        };

        _flyout = new Popup
        {
            Child = _flyoutContent,
            PlacementTarget = _customButton,
            Placement = PlacementMode.Bottom,
            HorizontalOffset = 0,
            VerticalOffset = 6,
            StaysOpen = true,
            AllowsTransparency = false,
        };

        // Round the popup window's own corners once it has an HWND.
        _flyout.Opened += (_, _) => RoundFlyoutCorners();

        _flyoutContent.MouseEnter += (_, _) => CancelFlyoutClose();
        _flyoutContent.MouseLeave += (_, _) => ScheduleFlyoutClose();
    }

    /// <summary>Round the flyout window's corners with the same DWM attribute the bubble uses.</summary>
    private void RoundFlyoutCorners()
    {
        if (_flyoutContent is null) return;
        try
        {
            if (PresentationSource.FromVisual(_flyoutContent) is System.Windows.Interop.HwndSource hwndSource
                && hwndSource.Handle != IntPtr.Zero)
            {
                int pref = DWMWCP_ROUND;
                DwmSetWindowAttribute(hwndSource.Handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, 4);
            }
        }
        catch { /* DWM unavailable — corners just stay square */ }
    }

    private void ShowFlyout()
    {
        if (_working) return;
        EnsureFlyout();
        CancelFlyoutClose();

        PopulateFlyout();
        if (_flyout is not null) _flyout.IsOpen = true;
    }

    /// <summary>
    /// Fills the flyout with the type-row + the saved prompts read fresh each time it opens (so an edit in
    /// Settings shows up without restarting the app). The type-row always renders, even with zero saved
    /// prompts.
    /// </summary>
    private void PopulateFlyout()
    {
        if (_flyoutList is null) return;
        _flyoutList.Children.Clear();

        IReadOnlyList<(string Name, string Body)> prompts;
        // A throwing or null provider falls back to no saved prompts, so the type row still opens.
        try { prompts = _getCustomPrompts() ?? Array.Empty<(string, string)>(); }
        catch { prompts = Array.Empty<(string, string)>(); }

        _flyoutList.Children.Add(MakeTypeRow());

        if (prompts.Count == 0)
            return;

        // A divider between the free-form-type row and the saved prompts themselves.
        _flyoutList.Children.Add(new Border
        {
            Height = 1,
            Background = HairlineBrush,
            Margin = new Thickness(CornerRadiusPx, 5, CornerRadiusPx, 5),
        });

        int number = 0;
        foreach (var (name, body) in prompts)
        {
            number++;

            // A small accent-tinted square holding the number, next to the prompt's name; the ToolTip
            // carries a preview of the Body.
            var badge = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(6),
                Background = AccentTintBrush,
                VerticalAlignment = VerticalAlignment.Center,

                Child = new TextBlock
                {
                    Text = number.ToString(),
                    FontFamily = UiFont,
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = AccentBrush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };

            var nameBlock = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(name) ? "Untitled" : name.Trim(),
                FontFamily = UiFont,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = PrimaryTextBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(CornerRadiusPx, 0, 0, 0),
            };

            var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            content.Children.Add(badge);
            content.Children.Add(nameBlock);

            // Same MinWidth/MaxWidth/Padding as the type-row above.
            string trimmedBody = body.Trim();
            var button = new Button
            {
                Content = content,
                MinWidth = 168,
                MaxWidth = 300,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(12, 7, 14, 7),
                Margin = new Thickness(0),
                Cursor = Cursors.Hand,
                Style = FlyoutItemStyle,
                ToolTip = trimmedBody.Length > 120 ? trimmedBody[..120] + "…" : trimmedBody,
            };

            // The click passes the untrimmed body; the trimmed copy is used only for the tooltip.
            button.Click += (_, _) => { CloseFlyout(); _onCustom(body); };
            _flyoutList.Children.Add(button);
        }
    }

    /// <summary>
    /// Always-available first row in the Custom flyout: type a one-off instruction right now, handled
    /// like any other custom prompt.
    /// </summary>
    private Button MakeTypeRow()
    {
        var badge = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(6),
            Background = AccentTintBrush,
            VerticalAlignment = VerticalAlignment.Center,

            Child = new TextBlock
            {
                Text = "\uE70F",
                FontFamily = IconFont,
                FontSize = 11,
                Foreground = AccentBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };

        var nameBlock = new TextBlock
        {
            Text = "Type an instruction…",
            FontFamily = UiFont,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = PrimaryTextBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(CornerRadiusPx, 0, 0, 0),
        };

        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(badge);
        content.Children.Add(nameBlock);

        var button = new Button
        {
            Content = content,
            MinWidth = 168,
            MaxWidth = 300,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 7, 14, 7),
            Margin = new Thickness(0),
            Cursor = Cursors.Hand,
            Style = FlyoutItemStyle,
            ToolTip = "Tell DicText what to do with this text, in your own words",
        };

        button.Click += (_, _) =>
        {
            Point anchor;
            // PointToScreen throws when the button isn't connected to a presentation source. In
            // that case the window's own bottom-left corner is used.
            try { anchor = _customButton.PointToScreen(new Point(0, _customButton.ActualHeight + 6)); }
            catch { anchor = PointToScreen(new Point(0, ActualHeight + 6)); }

            // Scale the screen point with the window's device-to-DIP transform.
            double sx = 1, sy = 1;
            if (PresentationSource.FromVisual(this)?.CompositionTarget is { } ct)
            {
                var m = ct.TransformFromDevice;
                sx = m.M11;
                sy = m.M22;
            }

            // PointToScreen gives device pixels, and _onTypePrompt is given DIPs. For example, 900
            // px at 150% becomes 600.
            anchor = new Point(anchor.X * sx, anchor.Y * sy);
            CloseFlyout();
            _onTypePrompt(anchor);
        };
        return button;
    }

    private void ScheduleFlyoutClose()
    {
        // Lazy-created once and reused.
        EnsureFlyout();
        _flyoutCloseTimer ??= new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(220),

        };
        // Reused timer: remove before adding so FlyoutCloseTick is subscribed once.
        _flyoutCloseTimer.Tick -= FlyoutCloseTick;
        _flyoutCloseTimer.Tick += FlyoutCloseTick;
        _flyoutCloseTimer.Stop();
        _flyoutCloseTimer.Start();
    }

    private void FlyoutCloseTick(object? sender, EventArgs e)
    {
        _flyoutCloseTimer?.Stop();
        // The tick re-checks the pointer, so crossing the 6 DIP gap between the button and the
        // popup within 220 ms keeps the menu open.
        if (_customButton.IsMouseOver || _flyoutContent?.IsMouseOver == true)
            return; // pointer made it onto the popup (or back onto the button) before the timer fired

        CloseFlyout();
    }

    private void CancelFlyoutClose() => _flyoutCloseTimer?.Stop();

    /// <summary>
    /// Closes any open hover menu.
    /// </summary>
    public void CloseMenus()
    {
        CloseFlyout();
        CloseLanguageMenu();
    }

    // ----- probe surfaces -------------------------------

    /// <summary>The Custom button's screen bounds right now (Empty when not visible).</summary>
    internal Rect ProbeCustomButtonRect() => ScreenRectOf(_customButton);

    /// <summary>Flyout row <paramref name="index"/>'s screen bounds, or Empty when the flyout list doesn't
    /// exist or the index is out of range.</summary>
    internal Rect ProbeFlyoutRowRect(int index)
    {
        if (_flyoutList is null || index < 0 || index >= _flyoutList.Children.Count)
            return Rect.Empty;
        return ScreenRectOf(_flyoutList.Children[index] as FrameworkElement);
    }

    private static Rect ScreenRectOf(FrameworkElement? element)
    {
        if (element is null || !element.IsVisible) return Rect.Empty;
        try
        {
            var topLeft = element.PointToScreen(new Point(0, 0));
            var bottomRight = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
            return new Rect(topLeft, bottomRight);
        }
        catch { return Rect.Empty; }
    }

    private void CloseFlyout()
    {
        _flyoutCloseTimer?.Stop();
        if (_flyout is not null) _flyout.IsOpen = false;
    }

    /// <summary>
    /// Thin vertical rule between button groups.
    /// </summary>
    private static Border MakeDivider() => new()
    {
        Width = 1,
        Height = 14,
        Background = DividerBrush,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(2, 0, 2, 0),
    };

    private static System.Windows.Media.SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private static System.Windows.Media.SolidColorBrush Frozen(byte a, byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    /// Flat hand-rolled ControlTemplate so WPF's default button theming doesn't apply. Hover/press swap
    /// the fill and the background scales up slightly on hover.
    private static System.Windows.Style BuildButtonStyle()
    {
        // Structure: Grid > [Border "bg" (the hover/press fill + scale target), ContentPresenter "label"].
        var root = new FrameworkElementFactory(typeof(Grid));

        var background = new FrameworkElementFactory(typeof(Border), "bg");
        background.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        background.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        background.SetValue(
            FrameworkElement.HorizontalAlignmentProperty,
            System.Windows.HorizontalAlignment.Stretch);
        background.SetValue(
            FrameworkElement.VerticalAlignmentProperty,
            VerticalAlignment.Stretch);
        background.SetValue(UIElement.RenderTransformOriginProperty, new Point(0.5, 0.5));
        background.SetValue(UIElement.RenderTransformProperty, new System.Windows.Media.ScaleTransform(1, 1));
        root.AppendChild(background);

        var label = new FrameworkElementFactory(typeof(ContentPresenter), "label");
        label.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        label.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        label.SetValue(FrameworkElement.MarginProperty, new Thickness(9, 3, 9, 3));
        label.SetValue(UIElement.RenderTransformOriginProperty, new Point(0.5, 0.5));
        label.SetValue(UIElement.RenderTransformProperty, new System.Windows.Media.ScaleTransform(1, 1));
        label.SetValue(TextOptions.TextFormattingModeProperty, TextFormattingMode.Display);
        label.SetValue(TextOptions.TextRenderingModeProperty, System.Windows.Media.TextRenderingMode.ClearType);
        root.AppendChild(label);

        var controlTemplate = new ControlTemplate(typeof(Button)) { VisualTree = root };

        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // The fill swaps immediately through the setter, while only the scale animates over 120
        // ms.
        hover.Setters.Add(new Setter(Border.BackgroundProperty, HoverFill, "bg"));
        hover.EnterActions.Add(new System.Windows.Media.Animation.BeginStoryboard
        {
            Storyboard = ScaleStoryboard("bg", 1.05),
        });
        hover.ExitActions.Add(new System.Windows.Media.Animation.BeginStoryboard
        {
            Storyboard = ScaleStoryboard("bg", 1.0),
        });

        var pressed = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(Border.BackgroundProperty, PressedFill, "bg"));

        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));

        controlTemplate.Triggers.Add(hover);
        controlTemplate.Triggers.Add(pressed);
        controlTemplate.Triggers.Add(disabled);

        var style = new System.Windows.Style(typeof(Button));
        style.Setters.Add(new Setter(Control.TemplateProperty, controlTemplate));
        style.Setters.Add(new Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
        style.Setters.Add(new Setter(Control.ForegroundProperty, PrimaryTextBrush));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        // A null focus visual, together with the window never activating, means no dashed focus
        // rectangle appears.
        style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        style.Setters.Add(new Setter(Control.FontFamilyProperty, UiFont));
        return style;
    }

    /// Like <see cref="BuildButtonStyle"/>, but a center-aligned single glyph: transparent at rest, a red
    /// tint and red glyph on hover/press, and the glyph grows ~30% on hover.
    private static System.Windows.Style BuildIconButtonStyle()
    {
        // Grid > [Border "bg", TextBlock "icon"]
        var root = new FrameworkElementFactory(typeof(Grid));

        var background = new FrameworkElementFactory(typeof(Border), "bg");
        background.SetValue(Border.CornerRadiusProperty, new CornerRadius(CornerRadiusPx));
        background.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        background.SetValue(
            FrameworkElement.HorizontalAlignmentProperty,
            System.Windows.HorizontalAlignment.Stretch);
        background.SetValue(
            FrameworkElement.VerticalAlignmentProperty,
            VerticalAlignment.Stretch);
        root.AppendChild(background);

        var icon = new FrameworkElementFactory(typeof(TextBlock), "icon");
        icon.SetValue(
            FrameworkElement.HorizontalAlignmentProperty,
            System.Windows.HorizontalAlignment.Center);
        icon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        icon.SetValue(UIElement.RenderTransformOriginProperty, new Point(0.5, 0.5));
        icon.SetValue(UIElement.RenderTransformProperty, new System.Windows.Media.ScaleTransform(1, 1));
        icon.SetValue(TextOptions.TextFormattingModeProperty, TextFormattingMode.Display);
        icon.SetValue(TextOptions.TextRenderingModeProperty, System.Windows.Media.TextRenderingMode.ClearType);
        // Text, Foreground, FontSize and FontFamily come from the templated button itself.
        icon.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        // The glyph is bound to the button's own Content, Foreground, FontSize and FontFamily, so
        // setting those on the mute button takes effect inside the template.
        icon.SetBinding(
            TextBlock.TextProperty,
            new System.Windows.Data.Binding(nameof(Button.Content)) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        icon.SetBinding(
            TextBlock.ForegroundProperty,
            new System.Windows.Data.Binding(nameof(Control.Foreground)) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        icon.SetBinding(
            TextBlock.FontSizeProperty,
            new System.Windows.Data.Binding(nameof(Control.FontSize)) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        icon.SetBinding(
            TextBlock.FontFamilyProperty,
            new System.Windows.Data.Binding(nameof(Control.FontFamily)) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        root.AppendChild(icon);

        var controlTemplate = new ControlTemplate(typeof(Button)) { VisualTree = root };

        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, MuteHoverFill, "bg"));
        hover.Setters.Add(new Setter(TextBlock.ForegroundProperty, MuteHoverTextBrush, "icon"));
        hover.EnterActions.Add(new System.Windows.Media.Animation.BeginStoryboard
        {
            Storyboard = ScaleStoryboard("icon", 1.3), // ~30% bigger
        });
        hover.ExitActions.Add(new System.Windows.Media.Animation.BeginStoryboard
        {
            Storyboard = ScaleStoryboard("icon", 1.0),
        });

        var pressed = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(Border.BackgroundProperty, MutePressedFill, "bg"));
        pressed.Setters.Add(new Setter(TextBlock.ForegroundProperty, MuteHoverTextBrush, "icon"));

        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));

        controlTemplate.Triggers.Add(hover);
        controlTemplate.Triggers.Add(pressed);
        controlTemplate.Triggers.Add(disabled);

        var style = new System.Windows.Style(typeof(Button));
        style.Setters.Add(new Setter(Control.TemplateProperty, controlTemplate));
        style.Setters.Add(new Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
        style.Setters.Add(new Setter(Control.ForegroundProperty, SecondaryTextBrush));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        style.Setters.Add(new Setter(Control.FontFamilyProperty, SymbolFont));
        return style;
    }

    /// <summary>
    /// Full-width hover row for the menus — transparent at rest (the menu's own Border supplies the
    /// panel), an accent tint on hover/press.
    /// </summary>
    private static System.Windows.Style BuildFlyoutItemStyle()
    {
        var background = new FrameworkElementFactory(typeof(Border), "bg");
        background.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        background.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        background.SetValue(
            FrameworkElement.HorizontalAlignmentProperty,
            System.Windows.HorizontalAlignment.Stretch);

        var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        contentPresenter.SetValue(
            FrameworkElement.HorizontalAlignmentProperty,
            System.Windows.HorizontalAlignment.Left);
        contentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        contentPresenter.SetValue(FrameworkElement.MarginProperty, new Thickness(0));
        contentPresenter.SetValue(TextOptions.TextFormattingModeProperty, TextFormattingMode.Display);
        contentPresenter.SetValue(TextOptions.TextRenderingModeProperty, System.Windows.Media.TextRenderingMode.ClearType);
        background.AppendChild(contentPresenter);

        var controlTemplate = new ControlTemplate(typeof(Button)) { VisualTree = background };

        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, AccentHoverFill, "bg"));

        var pressed = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(Border.BackgroundProperty, AccentTintBrush, "bg"));

        controlTemplate.Triggers.Add(hover);
        controlTemplate.Triggers.Add(pressed);

        var style = new System.Windows.Style(typeof(Button));
        style.Setters.Add(new Setter(Control.TemplateProperty, controlTemplate));
        style.Setters.Add(new Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
        style.Setters.Add(new Setter(Control.ForegroundProperty, PrimaryTextBrush));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Left));
        style.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        style.Setters.Add(new Setter(Control.FontFamilyProperty, UiFont));
        return style;
    }

    /// Two parallel double-animations (x and y of the same ScaleTransform) on the named template part.
    private static System.Windows.Media.Animation.Storyboard ScaleStoryboard(string targetName, double to)
    {
        var storyboard = new System.Windows.Media.Animation.Storyboard();
        foreach (var property in new System.Windows.DependencyProperty[]
                 {
                     System.Windows.Media.ScaleTransform.ScaleXProperty,
                     System.Windows.Media.ScaleTransform.ScaleYProperty,
                 })
        {
            var animation = new System.Windows.Media.Animation.DoubleAnimation
            {
                To = to,
                Duration = new Duration(TimeSpan.FromMilliseconds(120)),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut,
                },
            };
            System.Windows.Media.Animation.Storyboard.SetTargetName(animation, targetName);
            // "(0).(1)" resolves to RenderTransform.ScaleX or ScaleY on the named part. This
            // relies on each template part being given its own ScaleTransform.
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(
                animation,
                new PropertyPath("(0).(1)",
                    UIElement.RenderTransformProperty,
                    property));
            storyboard.Children.Add(animation);
        }

        return storyboard;
    }

    /// <summary>
    /// Shows the bubble centered on the selection, below or above it per <paramref name="preferBelow"/>.
    /// <paramref name="selectionBounds"/> is in device pixels; pass null when there's no usable rect and
    /// fallbackPixelX/Y are used instead. <paramref name="compact"/> starts it as the collapsed icon.
    /// </summary>
    public void ShowNear(Rect? selectionBounds, int fallbackPixelX, int fallbackPixelY, bool preferBelow,
        bool compact)
    {
        // Reset clears leftover working state, timers, the chase and the flyout from any earlier
        // showing before the new mode is set.
        Reset();
        _fieldBadge = false;
        LeaveReadOnlyIconMode();
        _compact = compact;
        SetExpanded(!compact);

        Show();
        UpdateLayout();
        // The size has to be final before Position, because centring and clamping use ActualWidth
        // and ActualHeight.
        ShrinkToContent();
        Diag.Log(
            $"[bubble] size w={ActualWidth:F0} h={ActualHeight:F0} compact={compact}");

        // Horizontal anchor: the selection's center.
        _posX = selectionBounds is Rect sb ? sb.Left + sb.Width / 2.0 : fallbackPixelX;
        _posBelow = preferBelow;
        // Without a selection rect, the cursor point is used. Going below adds 8 px so the bubble
        // clears the cursor.
        _posY = selectionBounds is Rect sb2 ? (_posBelow ? sb2.Bottom : sb2.Top) : fallbackPixelY + (_posBelow ? CursorClearancePx : 0);

        Position(_posX, _posY, _posBelow);
        Diag.Log(
            $"[bubble] placed at {Left:F0},{Top:F0} (anchor {_posX:F0},{_posY:F0} below={_posBelow}, " +
            $"selection {(selectionBounds is Rect sbx ? $"{sbx.Left:F0},{sbx.Top:F0} {sbx.Width:F0}x{sbx.Height:F0}" : "none — used the cursor")})");
        // Only the collapsed icon auto-hides. A bubble shown fully expanded stays until hidden
        // explicitly.
        if (_compact && !_expanded) StartAutoHide();
    }

    /// <summary>
    /// Shows only the small field badge — no button row, no selection/cursor needed.
    /// <paramref name="cornerPixelX"/>/<paramref name="cornerPixelY"/> are device pixels.
    /// </summary>
    public void ShowFieldBadge(double cornerPixelX, double cornerPixelY, FieldBadgeAnchor anchor)
    {
        LeaveReadOnlyIconMode();
        _badgeCornerX = cornerPixelX;
        _badgeCornerY = cornerPixelY;
        _badgeAnchor = anchor;

        // When the badge is already showing, only its target moves; Reset is skipped so the state
        // and the chase are not disturbed. While expanded it stays where it is, because moving it
        // would shift the open row.
        if (_fieldBadge && IsVisible)
        {
            // Already up: move it toward the new spot (animated) unless it's expanded.
            if (!_expanded)
                PositionBadge(animate: true);
            return;
        }

        Reset();
        _fieldBadge = true;
        _compact = true;
        SetExpanded(false);

        Show();
        UpdateLayout();
        ShrinkToContent();
        PositionBadge(); // first appearance: there's no previous position to drift from
    }

    public void HideFieldBadge()
    {
        // An expanded field badge is kept while the user is working in the row. Only the collapsed
        // icon is hidden here.
        if (!_fieldBadge || _expanded) return;
        _fieldBadge = false;
        HideBubble();
    }

    /// <summary>
    /// Collapses an expanded field badge back to its icon.
    /// </summary>
    public void CollapseFieldBadge()
    {
        if (!_fieldBadge || !_expanded || _working) return;
        Collapse();
    }

    /// <summary>
    /// Places the badge left of and above its corner point (vertically centred on it for
    /// <see cref="FieldBadgeAnchor.WindowCenterRight"/>), clamped onto the virtual screen. When
    /// <paramref name="animate"/> is set the window chases the new spot frame by frame, or snaps if it's
    /// far away.
    /// </summary>
    private void PositionBadge(bool animate = false)
    {
        // Pixels -> DIPs.
        double sx = 1, sy = 1;
        // TransformFromDevice turns device pixels into DIPs. At 150% scaling M11 and M22 are about
        // 0.667. Without a presentation source yet, the factors stay at 1.
        if (PresentationSource.FromVisual(this)?.CompositionTarget is { } ct)
        {
            var m = ct.TransformFromDevice;
            sx = m.M11;
            sy = m.M22;
        }

        // FieldBadgeAnchor's default value gets a 6 DIP gap; every other anchor gets 14. For
        // example, with a corner at 1200 px under 125% scaling (M11 = 0.8), the right edge is 960
        // − 6 = 954 DIPs, and a 20 DIP wide badge gets Left = 934.
        double gap = _badgeAnchor == default ? 6.0 : 14.0;

        double iconRight = _badgeCornerX * sx - gap;
        double iconLeft = iconRight - ActualWidth;

        // WindowCenterRight centres the badge vertically on the corner's Y and ignores the gap.
        // Other anchors put the badge's bottom edge the gap's distance above the point.
        double top = _badgeAnchor == FieldBadgeAnchor.WindowCenterRight
            ? _badgeCornerY * sy - ActualHeight / 2.0
            : _badgeCornerY * sy - gap - ActualHeight;

        double vLeft = SystemParameters.VirtualScreenLeft;
        double vTop = SystemParameters.VirtualScreenTop;
        double vWidth = SystemParameters.VirtualScreenWidth;
        double vHeight = SystemParameters.VirtualScreenHeight;

        // Clamping keeps the whole badge on the virtual screen, which can have a negative origin
        // with monitors to the left or above.
        double left = Math.Max(vLeft, Math.Min(iconLeft, vLeft + vWidth - ActualWidth));
        // Math.Max(0, …) stops the lower bound from exceeding the upper bound when the window is
        // taller than the virtual screen. In that case the top edge is pinned to vTop.
        double cappedTop = Math.Max(vTop, Math.Min(top, vTop + Math.Max(0, vHeight - ActualHeight)));

        Topmost = true;

        if (!animate)
        {
            StopBadgeFollow(); // an in-flight chase must not move the window away from this snap
            _badgeTargetLeft = left;
            _badgeTargetTop = cappedTop;
            _badgeHasTarget = true;
            Left = left;
            Top = cappedTop;
            return;
        }

        // Targets that move by under 2 DIPs are ignored, so a jittery anchor does not restart the
        // chase on every call.
        if (_badgeHasTarget && Math.Abs(left - _badgeTargetLeft) < BadgeFollowDeadZonePx && Math.Abs(cappedTop - _badgeTargetTop) < BadgeFollowDeadZonePx)
            return; // already headed there
        _badgeTargetLeft = left;
        _badgeTargetTop = cappedTop;
        _badgeHasTarget = true;

        // Beyond 140 DIPs on either axis the badge jumps straight to the spot, for example when
        // the field moves to another monitor, instead of gliding visibly across the screen.
        if (Math.Abs(left - Left) > BadgeFollowSnapDistancePx || Math.Abs(cappedTop - Top) > BadgeFollowSnapDistancePx)
        {
            StopBadgeFollow();
            Left = left;
            Top = cappedTop;
            return;
        }

        StartBadgeFollow();
    }

    private void StartBadgeFollow()
    {
        // The guard keeps OnBadgeRender subscribed at most once. StopBadgeFollow relies on this to
        // remove the handler with a single unsubscribe.
        if (_badgeFollowing) return;
        _badgeFollowing = true;
        // The timestamp is re-armed on every new chase so the first dt does not span the idle time
        // since the previous chase.
        _haveLastRender = false;
        CompositionTarget.Rendering += OnBadgeRender;
    }

    private void StopBadgeFollow()
    {
        if (!_badgeFollowing) return;
        _badgeFollowing = false;
        CompositionTarget.Rendering -= OnBadgeRender;
    }

    private void OnBadgeRender(object? sender, EventArgs e)
    {
        // The chase ends on its own once the badge is expanded, hidden or no longer a field badge,
        // so an expanded row is never dragged along.
        if (!_fieldBadge || _expanded || !IsVisible)
        {
            StopBadgeFollow();
            return;
        }

        // RenderingTime is the frame's own timestamp, so successive frames give a real elapsed
        // time even when frames arrive unevenly.
        TimeSpan now = (e as RenderingEventArgs)?.RenderingTime ?? TimeSpan.Zero;
        if (!_haveLastRender)
        {
            // First frame of this chase: nothing to decay yet, just arm the timestamp for the next frame.
            _lastBadgeRender = now;
            _haveLastRender = true;
            return;
        }

        double dt = (now - _lastBadgeRender).TotalSeconds;
        _lastBadgeRender = now;
        // A zero or negative step can come from two callbacks in the same frame. Skipping it
        // avoids a divide-free but pointless move.
        if (dt <= 0)
            return;

        // The 0.1 s cap holds the factor at about 0.84 after a long pause in rendering.
        if (dt > 0.1) dt = 0.1; // a stalled frame stream must not teleport the badge on resume

        // This is exponential smoothing that does not depend on frame rate. At 60 fps, dt is about
        // 0.0167 s, so the factor is 1 − e^(−0.0167/0.055), about 0.26, and each frame closes
        // roughly a quarter of the remaining gap. With dt capped at 0.1 s the factor is at most
        // about 0.84, so the badge never lands on the target in a single step.
        double factor = 1.0 - Math.Exp(-dt / BadgeFollowTauSeconds);
        double nextLeft = Left + (_badgeTargetLeft - Left) * factor;
        double nextTop = Top + (_badgeTargetTop - Top) * factor;

        // Inside the settle band: snap the remainder and stop.
        if (Math.Abs(_badgeTargetLeft - Left) < BadgeFollowSettlePx &&
            Math.Abs(_badgeTargetTop - Top) < BadgeFollowSettlePx)
        {
            Left = _badgeTargetLeft;
            Top = _badgeTargetTop;
            StopBadgeFollow();
            return;
        }

        Left = nextLeft;
        Top = nextTop;
    }

    private void ScheduleCollapse()
    {
        _collapseTimer ??= new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(450),
        };
        _collapseTimer.Stop();
        _collapseTimer.Tick -= OnCollapseTick;
        _collapseTimer.Tick += OnCollapseTick;
        _collapseTimer.Start();
    }

    private void OnCollapseTick(object? sender, EventArgs e)
    {
        _collapseTimer?.Stop();
        // Still hovered, a menu is open, or the prompt box is up — try again later.
        if (IsMouseOver || _flyout?.IsOpen == true || _languageMenu?.IsOpen == true || PromptBoxOpen)
        {
            ScheduleCollapse();
            return;
        }

        Collapse();
    }

    private void CancelCollapse() => _collapseTimer?.Stop();

    /// <summary>
    /// Swaps which of the two surfaces is showing: the collapsed icon or the button row.
    /// </summary>
    private void SetExpanded(bool expanded)
    {
        _expanded = expanded;
        _collapsedIcon.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
        _top.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Expand()
    {
        CancelAutoHide();
        CancelCollapse();
        // The timers are cancelled even when the row is already expanded, so a pending collapse or
        // hide is dropped either way.
        if (_expanded) return;
        SetExpanded(true);
        UpdateLayout();
        ShrinkToContent();
        RepositionCurrent();
    }

    private void Collapse()
    {
        CancelCollapse();
        // Never collapse while an action is running.
        if (!_expanded || !_compact || _working) return;
        _muteButton.Opacity = 0;
        CloseFlyout();
        CloseLanguageMenu();
        SetExpanded(false);
        UpdateLayout();
        ShrinkToContent();
        RepositionCurrent(); // re-seat around the new (smaller) content
        // A collapsed selection bubble starts its 4.5 s auto-hide. A field badge has no auto-hide
        // and stays until HideFieldBadge.
        if (!_fieldBadge) StartAutoHide();
    }

    private void RepositionCurrent()
    {
        if (_fieldBadge)
        {
            PositionBadge();
            return;
        }

        Position(_posX, _posY, _posBelow);
    }

    private void StartAutoHide()
    {
        _autoHideTimer ??= new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(4.5),
        };
        _autoHideTimer.Stop();
        _autoHideTimer.Tick -= OnAutoHideTick;
        _autoHideTimer.Tick += OnAutoHideTick;
        _autoHideTimer.Start();
    }

    private void OnAutoHideTick(object? sender, EventArgs e)
    {
        _autoHideTimer?.Stop();

        // Never hide while the typed-instruction box is open.
        if (PromptBoxOpen)
        {
            StartAutoHide();
            return;
        }

        // A bubble that is expanded, or one under the pointer, is left showing when the timer
        // fires.
        if (_compact && !_expanded && !IsMouseOver)
            HideBubble();
    }

    private void CancelAutoHide() => _autoHideTimer?.Stop();

    /// <summary>
    /// When the window is taller than its content (after a collapse), drops SizeToContent and
    /// re-applies it so the window fits its content again.
    /// </summary>
    private void ShrinkToContent()
    {
        // After a collapse, the window can keep its larger expanded height even though
        // SizeToContent is on. Toggling to Manual and back forces WPF to measure again, so the
        // window fits the smaller content. The 0.5 tolerance ignores rounding differences.
        if (SizeToContent == SizeToContent.WidthAndHeight && ActualHeight > _card.DesiredSize.Height + 0.5)
        {
            SizeToContent = SizeToContent.Manual;
            SizeToContent = SizeToContent.WidthAndHeight;
            UpdateLayout();
        }
    }

    /// <summary>
    /// Back to the normal bubble from readOnlyIcon mode (the one-off translate icon that reuses this window).
    /// </summary>
    private void LeaveReadOnlyIconMode()
    {
        _readOnlyIcon = false;
        _onReadOnlyTranslate = null;
        _card.Padding = CardPadding;
        _collapsedIcon.Padding = new Thickness(2);
        _collapsedIcon.Background = AccentTintBrush;
        _collapsedIcon.Child = _badgeGlyph;
        _collapsedIcon.ToolTip = "DicText — click to Fix / Improve the selection";
    }

    /// <summary>Back to an unmodified, enabled button row before a fresh showing.</summary>
    private void Reset()
    {
        _working = false;
        StopBadgeFollow();
        CancelCollapse();
        CancelAutoHide();
        _errorTimer?.Stop();
        CloseFlyout();

        _status.Visibility = Visibility.Collapsed;
        _buttonRow.Visibility = Visibility.Visible;
        _fixButton.Visibility = Visibility.Visible;
        _improveButton.Visibility = Visibility.Visible;
        _customButton.Visibility = Visibility.Visible;
        _customDivider.Visibility = Visibility.Visible;
        // Translate's visibility is driven by SetTranslateTarget, not reset here.

        foreach (var child in _buttonRow.Children)
        {
            if (child is Button b) b.IsEnabled = true;
        }
    }

    // Centers the window horizontally on the anchor, 14 DIPs below or above it, clamped onto the
    // virtual screen. The anchor is in device pixels.
    private void Position(double pixelX, double pixelY, bool below)
    {
        double sx = 1, sy = 1;
        if (PresentationSource.FromVisual(this)?.CompositionTarget is { } ct)
        {
            var m = ct.TransformFromDevice;
            sx = m.M11;
            sy = m.M22;
        }

        // This centres the window on the anchor. For example, anchor X = 1500 px at 150% gives
        // 1000 DIPs; a 200 DIP wide bubble then gets Left = 900, before clamping.
        double left = pixelX * sx - ActualWidth / 2.0;
        // The 14 DIP offset keeps the bubble clear of the selection line whether it sits below or
        // above.
        double top = below
            ? pixelY * sy + 14.0
            : pixelY * sy - ActualHeight - 14.0;

        double vLeft = SystemParameters.VirtualScreenLeft;
        double vTop = SystemParameters.VirtualScreenTop;
        double vWidth = SystemParameters.VirtualScreenWidth;
        double vHeight = SystemParameters.VirtualScreenHeight;

        Left = Math.Max(vLeft, Math.Min(left, vLeft + vWidth - ActualWidth));
        // As in PositionBadge, the inner Max(0, …) keeps the clamp range valid when the window is
        // taller than the virtual screen.
        Top = Math.Max(vTop, Math.Min(top, vTop + Math.Max(0, vHeight - ActualHeight)));
        // Topmost is set again on every placement so the bubble stays above windows that were
        // raised while it was visible.
        Topmost = true;
    }

    /// <summary>
    /// Shows the full, expanded button row centered on the virtual screen.
    /// </summary>
    public void ShowTest()
    {
        Reset();
        LeaveReadOnlyIconMode();
        _compact = false;
        SetExpanded(true);

        Show();
        UpdateLayout();
        ShrinkToContent();

        Left = SystemParameters.VirtualScreenLeft + (SystemParameters.VirtualScreenWidth - ActualWidth) / 2.0;
        Top = SystemParameters.VirtualScreenTop + (SystemParameters.VirtualScreenHeight - ActualHeight) / 2.0;
        Topmost = true;
    }

    public void HideBubble()
    {
        CancelCollapse();
        CancelAutoHide();
        CloseFlyout();
        CloseLanguageMenu();
        StopBadgeFollow();
        // The target is forgotten so the next animated placement does not treat a stale target as
        // already reached.
        _badgeHasTarget = false;
        _fieldBadge = false;
        Hide();
    }

    public void SetWorking()
    {
        _working = true;
        CloseFlyout();
        _status.Visibility = Visibility.Collapsed;
        _buttonRow.Visibility = Visibility.Visible;
        // Disabling every button, and setting _working, blocks new actions, both menus and
        // collapsing until ClearWorking or a fresh Reset.
        foreach (var child in _buttonRow.Children)
        {
            if (child is Button b) b.IsEnabled = false;
        }
    }

    /// <summary>
    /// Shows the Translate button with the target's short code as its badge, or hides it when there's
    /// no target.
    /// </summary>
    public void SetTranslateTarget((string LanguageName, string ShortCode)? target)
    {
        bool present = target.HasValue;
        _translateButton.Visibility = present ? Visibility.Visible : Visibility.Collapsed;
        _translateDivider.Visibility = present ? Visibility.Visible : Visibility.Collapsed;
        _translateBadgeText.Text = target?.ShortCode ?? "";
        // The badge is hidden when the short code is null or empty, even if a target is present.
        _translateBadge.Visibility = string.IsNullOrEmpty(_translateBadgeText.Text) ? Visibility.Collapsed : Visibility.Visible;
        _translateButton.ToolTip = !string.IsNullOrEmpty(target?.LanguageName)
            ? $"Show it in {target!.Value.LanguageName} — your text stays as it is"
            : "Show it in another language — pick one; your text stays as it is";
    }

    /// <summary>
    /// One-off read-only translate icon, no button-row state machine. Clicking the icon hides the
    /// bubble and calls <paramref name="onClick"/>.
    /// </summary>
    public void ShowReadOnlyIcon(int pixelX, int pixelY, string languageName, Action onClick)
    {
        Reset();
        _fieldBadge = false;
        _readOnlyIcon = true;
        _onReadOnlyTranslate = onClick;
        _compact = true;

        // This padding and glyph are put back by LeaveReadOnlyIconMode, which every other Show
        // method calls first.
        _card.Padding = new Thickness(1);
        _collapsedIcon.Padding = new Thickness(0);
        _collapsedIcon.Background = System.Windows.Media.Brushes.Transparent;
        _collapsedIcon.Child = _translateGlyph;
        _collapsedIcon.ToolTip = $"Translate into {languageName}";

        SetExpanded(false);

        Show();
        UpdateLayout();
        ShrinkToContent();

        _posX = pixelX;
        _posBelow = true;
        // The icon is placed 8 px under the point and then a further 14 DIPs by Position.
        _posY = pixelY + CursorClearancePx;
        Position(_posX, _posY, _posBelow);

        // The read-only icon always auto-hides after 4.5 s unless it is hovered.
        StartAutoHide();
    }

    /// <summary>
    /// The language chip at the start of the row. A blank label hides it.
    /// </summary>
    public void SetLanguageChip(string label, string tip)
    {
        // A whitespace-only label hides the chip but is still stored as its text.
        bool show = !string.IsNullOrWhiteSpace(label);
        _langChipText.Text = label ?? "";
        _langChip.ToolTip = tip;
        _langChip.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    public void ClearWorking()
    {
        _working = false;
        foreach (var child in _buttonRow.Children)
        {
            if (child is Button b) b.IsEnabled = true;
        }
    }

    public void SetError(string message)
    {
        _buttonRow.Visibility = Visibility.Collapsed;
        _status.Text = message;
        _status.Visibility = Visibility.Visible;
        UpdateLayout();

        // A new one-shot timer is made for each error and stops itself, so the message shows for 3
        // s before the whole bubble hides. Reset stops it, so it never hides a later showing.
        _errorTimer?.Stop();
        var timer = _errorTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(3),
        };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            HideBubble();
        };
        timer.Start();
    }

    // GWL_EXSTYLE / WS_EX_NOACTIVATE / WS_EX_TOOLWINDOW for SetWindowLong.
    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int widthEllipse,
        int heightEllipse);

    [DllImport("dwmapi.dll", SetLastError = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    [StructLayout(LayoutKind.Sequential)]
    private struct MINMAXINFO
    {
        public POINTL ptReserved;
        public POINTL ptMaxSize;
        public POINTL ptMaxPosition;
        public POINTL ptMinTrackSize;
        public POINTL ptMaxTrackSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINTL
    {
        public int x;
        public int y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
        // WS_EX_NOACTIVATE keeps clicks on the bubble from taking focus away from the app holding
        // the selection. WS_EX_TOOLWINDOW keeps the bubble out of Alt+Tab. The existing extended
        // style is OR-ed so the bits WPF set are kept.
        SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);

        ApplyRoundedCorners(hwnd);

        var source = System.Windows.Interop.HwndSource.FromHwnd(hwnd);
        // The hook has to be added here, once the HWND exists; it cannot be added from the
        // constructor.
        source?.AddHook(MinSizeHook);
    }

    // WM_GETMINMAXINFO: lower the OS minimum track size to 1x1 so a small bubble isn't clamped up.
    private IntPtr MinSizeHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const int WM_GETMINMAXINFO = 0x0024;

        if (msg != WM_GETMINMAXINFO) return IntPtr.Zero;

        var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
        if (!_minMaxHookLogged)
        {
            Diag.Log($"[bubble] minmax hook fired: osMinTrackY={mmi.ptMinTrackSize.y} -> 1");
            _minMaxHookLogged = true;
        }
        mmi.ptMinTrackSize.x = 1;
        mmi.ptMinTrackSize.y = 1;
        Marshal.StructureToPtr(mmi, lParam, false);

        // Marking the message handled stops WPF's own WM_GETMINMAXINFO processing from putting the
        // OS minimum back.
        handled = true;
        return IntPtr.Zero;
    }

    private void ApplyRoundedCorners(IntPtr hwnd)
    {
        // Win11: ask DWM for rounded corners; if that's unavailable or fails, use a window region.
        _useRegionRounding = true;
        // Build 22000 and later is where the DWM corner-preference attribute is available.
        if (Environment.OSVersion.Version.Build >= 22000)
        {
            int pref = DWMWCP_ROUND;
            // DwmSetWindowAttribute returns an HRESULT, and any non-zero value is a failure, so a
            // failure falls back to region rounding.
            _useRegionRounding = DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, 4) != 0;
        }

        // On the DWM path this call returns immediately. On the region path it applies the first
        // region; after that, SizeChanged re-applies it for each new size.
        ApplyRoundedRegionIfNeeded();
    }

    private void ApplyRoundedRegionIfNeeded()
    {
        if (!_useRegionRounding) return;

        IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero || ActualWidth <= 0 || ActualHeight <= 0) return;

        var dpi = VisualTreeHelper.GetDpi(this);
        // The region is in device pixels, so sizes in DIPs are scaled by the window's DPI. For
        // example, a 120×24 DIP window at 150% becomes 180×36 px, with a corner diameter of 30 px.
        int wPx = (int)Math.Round(ActualWidth * dpi.DpiScaleX);
        int hPx = (int)Math.Round(ActualHeight * dpi.DpiScaleY);
        int diamPx = (int)Math.Round(CornerRadiusPx * 2 * dpi.DpiScaleX);

        // A GDI round-rect region leaves out its right and bottom edge, so 1 is added to each to
        // cover the last column and row.
        IntPtr rgn = CreateRoundRectRgn(0, 0, wPx + 1, hPx + 1, diamPx, diamPx);
        SetWindowRgn(hwnd, rgn, true);
    }

    /// <summary>
    /// Whether the screen point is on the bubble — its own window rect, or the content of an open
    /// Custom menu or language menu.
    /// </summary>
    public bool HitTestScreen(int x, int y)
    {
        // A hidden bubble never counts as a hit, even if a popup still reports being open.
        if (!IsVisible) return false;

        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // GetWindowRect is in device pixels, and its right and bottom edges are exclusive,
        // matching the comparison below. Callers must pass device-pixel coordinates.
        if (hwnd != IntPtr.Zero && GetWindowRect(hwnd, out var r)
                                && x >= r.Left && x < r.Right && y >= r.Top && y < r.Bottom)
            return true;

        // Checks the popup's content rect, for whichever menu is open.
        return PopupContains(_flyout, _flyoutContent, x, y)
               || PopupContains(_languageMenu, _languageMenuContent, x, y);
    }

    private static bool PopupContains(Popup? popup, FrameworkElement? content, int x, int y)
    {
        if (popup is null || !popup.IsOpen || content is null) return false;
        // PointToScreen throws on a visual with no presentation source. This guard covers the
        // brief window between IsOpen and the popup's HWND appearing.
        if (PresentationSource.FromVisual(content) is null) return false; // popup's HWND not up yet
        try
        {
            var topLeft = content.PointToScreen(new Point(0, 0));
            var bottomRight = content.PointToScreen(new Point(content.ActualWidth, content.ActualHeight));
            // PointToScreen returns device pixels, so this uses the same units as the window-rect
            // check above.
            return x >= topLeft.X && x < bottomRight.X && y >= topLeft.Y && y < bottomRight.Y;
        }
        catch { return false; }
    }
}
