using System.Windows.Threading;
using CalbeRen.Core.Dictation;

namespace CalbeRen.App;

/// <summary>
/// Owns the single floating HUD window and drives it from the controller.
/// Every call is marshalled onto the UI dispatcher so callers never need to care about
/// which thread the busy recognizer or audio capture raised from.
/// </summary>
public sealed class HudController
{
    private readonly HudWindow _hud;
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _hideTimer;

    public HudController(DictationController controller, Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        _hud = new HudWindow();

        // Linger briefly after the pipeline returns to Idle so the user can see the
        // outcome.
        _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
        _hideTimer.Tick += (_, _) =>
        {
            _hideTimer.Stop();
            _hud.Hide();
        };

        // Subscriptions may fire on capture or recognizer threads, so each handler is queued onto
        // the UI dispatcher before it touches the window.
        controller.StateChanged += s => On(() => OnState(s));
        controller.AudioLevel += level => On(() => _hud.SetLevel(level));
        controller.Status += (text, isError) => On(() => OnStatus(text, isError));
    }

    private void OnState(DictationState state)
    {
        switch (state)
        {
            case DictationState.Listening:
                _hideTimer.Stop();
                _hud.ResetMeter();
                _hud.SetStatus("Listening");
                _hud.ShowHud();
                break;
            case DictationState.Transcribing:
                // Hold on the last frame of the meter rather than animating.
                _hideTimer.Stop();
                _hud.ShowHud();
                break;
            case DictationState.Idle:
                // Idle does not hide at once; the timer hides after its current interval (1.2 s,
                // or 3 s following an error), and a new Listening state stops it.
                _hideTimer.Start();
                break;
        }
    }

    private void OnStatus(string text, bool isError)
    {
        _hud.SetStatus(text);
        if (isError)
        {
            // Keep the user-facing error visible a little longer than the normal linger
            // so they can read it.
            _hud.ShowHud();
            _hideTimer.Stop();
            _hideTimer.Interval = TimeSpan.FromSeconds(3);
            _hideTimer.Start();
        }
        else
        {
            // A normal status restores the 1.2 s linger so that a previous error's 3 s interval
            // does not carry over to the next Idle.
            _hideTimer.Interval = TimeSpan.FromSeconds(1.2);
        }
    }

    /// <summary>
    /// InvokeAsync queues the work without blocking the raising thread; the returned operation is
    /// deliberately discarded.
    /// </summary>
    private void On(Action action) => _ = _dispatcher.InvokeAsync(action);
}
