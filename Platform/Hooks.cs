using System.Runtime.InteropServices;
using CalbeRen.Core;

namespace CalbeRen.Platform;

// A system-wide hotkey (RegisterHotKey). It lives on its own thread with its own message loop,
// so onPressed runs on that thread.
public sealed class GlobalHotKey : IDisposable
{
    [Flags] public enum Modifiers { Alt = 1, Ctrl = 2, Shift = 4, Win = 8, NoRepeat = 0x4000 }

    readonly Action _onPressed;
    readonly Modifiers _mods;
    readonly uint _vk;
    uint _threadId;

    public GlobalHotKey(Action onPressed, Modifiers mods, uint vk)
    {
        _onPressed = onPressed;
        _mods = mods;
        _vk = vk;
    }

    public bool Registered { get; private set; }
    // The Win32 error when RegisterHotKey failed (1409: another app holds the combination).
    public int RegistrationError { get; private set; }

    public void Start()
    {
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            InputNative.PeekMessage(out _, IntPtr.Zero, 0, 0, 0);   // gives the thread its message queue
            Registered = InputNative.RegisterHotKey(IntPtr.Zero, 1, (uint)_mods, _vk);
            RegistrationError = Registered ? 0 : Marshal.GetLastPInvokeError();
            _threadId = Registered ? InputNative.GetCurrentThreadId() : 0;
            ready.Set();
            if (!Registered) return;
            while (InputNative.GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
                if (msg.message == InputNative.WM_HOTKEY) _onPressed();
            InputNative.UnregisterHotKey(IntPtr.Zero, 1);
        }) { IsBackground = true, Name = "GlobalHotKey" };
        thread.Start();
        ready.Wait();
    }

    public void Dispose()
    {
        if (_threadId != 0) InputNative.PostThreadMessage(_threadId, InputNative.WM_QUIT, IntPtr.Zero, IntPtr.Zero);
        _threadId = 0;
    }
}

// A key with exactly the given modifiers, seen by a low-level keyboard hook (it works where
// RegisterHotKey is taken). With swallow the key press never reaches the app.
public sealed class LowLevelHotKey : IDisposable
{
    [Flags] public enum Mods { Alt = 1, Control = 2, Shift = 4, Win = 8 }

    readonly uint _vk;
    readonly Mods _mods;
    readonly Action _onPressed;
    readonly bool _swallow;
    readonly LlHook _hook;
    bool _held, _altGrCtrl;

    public LowLevelHotKey(uint vk, Mods mods, Action onPressed, bool swallow)
    {
        _vk = vk;
        _mods = mods;
        _onPressed = onPressed;
        _swallow = swallow;
        _hook = LlHook.Keyboard(OnKey);
    }

    public void Start() => _hook.Start();
    public void EnsureAlive() => _hook.EnsureAlive();
    public void Dispose() => _hook.Dispose();

    bool OnKey(uint vk, bool down, uint scan)
    {
        // The left Ctrl that AltGr sends along: while it is held, Ctrl+Alt is AltGr (AltGr+E types €).
        if (vk == 0xA2 && scan == 0x21D) _altGrCtrl = down;
        if (vk != _vk) return false;
        if (!down)
        {
            bool was = _held;
            _held = false;
            return was && _swallow;
        }
        // Auto-repeat of a held hotkey fires nothing more.
        if (!_held)
        {
            if (InputNative.ModsDown() != (int)_mods || _altGrCtrl && InputNative.IsDown(0xA2)) return false;
            _held = true;
            if (_swallow && (_mods & (Mods.Alt | Mods.Win)) != 0) InputNative.SendMaskKey();
            _onPressed();
        }
        return _swallow;
    }
}

// Hold-to-talk on a modifier combination: HoldStarted when it goes down with no other key,
// HoldEnded when one of its keys comes up. With notifyTap a double tap raises Tapped instead.
public sealed class PushToTalk : IDisposable
{
    const int TapMs = 300, DoubleTapGapMs = 500;

    readonly uint[][] _combo;   // each group is satisfied by any one of its keys
    readonly bool _notifyTap, _masked;
    readonly LlHook _hook;
    readonly HashSet<uint> _down = [];
    bool _holding;
    long _tapDownAt, _lastTapAt;

    public event Action? HoldStarted, HoldEnded, Tapped;

    public PushToTalk(HoldShortcut shortcut, bool notifyTap = false)
    {
        _combo = shortcut switch
        {
            HoldShortcut.CtrlAlt => [[0xA2, 0xA3], [0xA4, 0xA5]],
            HoldShortcut.AltWin => [[0xA4, 0xA5], [0x5B, 0x5C]],
            HoldShortcut.RightAlt => [[0xA5]],
            _ => [[0xA3]],
        };
        _notifyTap = notifyTap;
        _masked = shortcut != HoldShortcut.RightControl;
        _hook = LlHook.Keyboard(OnKey);
    }

    public void Start() => _hook.Start();
    public void EnsureAlive() => _hook.EnsureAlive();
    public void Dispose() => _hook.Dispose();

    bool InCombo(uint vk) => _combo.Any(g => g.Contains(vk));

    bool OnKey(uint vk, bool down, uint scan)
    {
        if (vk == 0xA2 && scan == 0x21D) return false;   // the left Ctrl that AltGr sends along
        long now = Environment.TickCount64;
        if (down)
        {
            if (!_down.Add(vk)) return false;   // auto-repeat
            _down.RemoveWhere(k => k != vk && !InputNative.IsDown((int)k));   // key-ups Windows never showed us
            bool alone = _combo.All(g => g.Any(_down.Contains)) && _down.All(InCombo);
            if (_notifyTap)
            {
                _tapDownAt = alone ? now : 0;
                if (!InCombo(vk)) _lastTapAt = 0;
            }
            else if (alone && !_holding)
            {
                _holding = true;
                if (_masked) InputNative.SendMaskKey();
                HoldStarted?.Invoke();
            }
        }
        else if (_down.Remove(vk) && InCombo(vk))
        {
            if (_holding)
            {
                _holding = false;
                HoldEnded?.Invoke();
            }
            if (_notifyTap)
            {
                bool tap = _tapDownAt != 0 && now - _tapDownAt <= TapMs;
                if (tap && _lastTapAt != 0 && now - _lastTapAt <= DoubleTapGapMs)
                {
                    _lastTapAt = 0;
                    Tapped?.Invoke();
                }
                else _lastTapAt = tap ? now : 0;
                _tapDownAt = 0;
            }
        }
        return false;
    }
}

// Every key that goes down anywhere, for the selection bubble. Left/right Shift, Ctrl and Alt
// (0xA0-0xA5) are reported as the generic 0x10/0x11/0x12.
public sealed class LowLevelKeyboardHook : IDisposable
{
    readonly LlHook _hook;

    public LowLevelKeyboardHook(Action<int> onKeyDown)
    {
        _hook = LlHook.Keyboard((vk, down, _) =>
        {
            if (down) onKeyDown(vk is >= 0xA0 and <= 0xA5 ? 0x10 + (int)(vk - 0xA0) / 2 : (int)vk);
            return false;
        });
    }

    public bool Installed => _hook.Installed;
    public void Start() => _hook.Start();
    public void EnsureAlive() => _hook.EnsureAlive();
    public void Dispose() => _hook.Dispose();
}

// Mouse gestures anywhere, for the selection bubble: left button up, any other press (left,
// middle, side), the wheel, and the right button (a context menu).
public sealed class LowLevelMouseHook : IDisposable
{
    readonly LlHook _hook;

    public LowLevelMouseHook(Action onLeftUp, Action onButtonDown, Action onScroll, Action onContextMenu)
    {
        _hook = new LlHook(14, (w, _) =>
        {
            switch ((int)w)
            {
                case 0x202: onLeftUp(); break;
                case 0x201 or 0x207 or 0x20B: onButtonDown(); break;
                case 0x20A or 0x20E: onScroll(); break;
                case 0x204: onContextMenu(); break;
            }
            return false;
        });
    }

    public bool Installed => _hook.Installed;
    public void Start() => _hook.Start();
    public void EnsureAlive() => _hook.EnsureAlive();
    public void Dispose() => _hook.Dispose();
}
