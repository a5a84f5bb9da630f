using System.Windows;
using System.Windows.Media;
using CalbeRen.Platform;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace CalbeRen.App;

/// <summary>The selection bubble's showing half: the bar near the selection, its language chip,
/// the typed-prompt box and the saved prompts its Custom menu lists.</summary>
public sealed partial class SelectionBubble
{
    // Knows whether the user copied something in the last ten seconds (the globe then uses it).
    private ClipboardWatcher? _clipboardWatcher;

    // Room the bar needs under the selection (its height plus the 14 DIP gap), in DIPs.
    private const double BarClearanceDips = 56;

    /// <summary>
    /// Shows the bar at the captured selection: below it unless the selection sits too near the
    /// bottom of its screen's work area, and as the collapsed icon unless the user summoned it.
    /// </summary>
    private void ShowBubble(SelectionCapture capture)
    {
        _window ??= new BubbleWindow(OnAction, MuteCurrentContext, GetCustomPrompts, OnCustomPrompt, OpenPromptBox);
        _window.OnPickOutputLanguage = PickOutputLanguage;
        _window.CurrentOutputLanguage = () => _settings.OutputLanguage ?? "";
        var (chip, tip) = LanguageChip();
        _window.SetLanguageChip(chip ?? "", tip ?? "");
        _window.SetTranslateTarget(TranslateTarget());

        // Bounds are device pixels, as is the work area WinForms reports.
        var x = capture.Bounds is Rect b ? b.Left + b.Width / 2 : capture.FallbackPoint.X;
        var bottom = capture.Bounds is Rect b2 ? b2.Bottom : capture.FallbackPoint.Y;
        var area = WinFormsScreen.FromPoint(new System.Drawing.Point((int)x, (int)bottom)).WorkingArea;
        var preferBelow = bottom + BarClearanceDips * VisualTreeHelper.GetDpi(_window).DpiScaleY <= area.Bottom;
        var compact = _pendingTrigger != SelectionTrigger.Summon;
        _window.ShowNear(capture.Bounds, capture.FallbackPoint.X, capture.FallbackPoint.Y, preferBelow, compact);
    }

    /// <summary>Closes an open prompt box without running or cancelling it; what was typed
    /// seeds the next one.</summary>
    private void ClosePromptBox()
    {
        if (_promptBox is not { } box) return;
        _promptBox = null;
        var typed = box.CurrentText.Trim();
        if (typed.Length > 0) _lastTypedPrompt = typed;
        box.CloseQuietly();
        if (_window is not null) _window.PromptBoxOpen = false;
    }

    /// <summary>The user's saved prompts, read fresh each time the Custom menu opens.</summary>
    private IReadOnlyList<(string Name, string Body)> GetCustomPrompts()
        => _settings.CustomPrompts
            .Select(p => (p.GetValueOrDefault("name") ?? "", p.GetValueOrDefault("body") ?? ""))
            .ToList();
}
