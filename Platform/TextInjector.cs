using CalbeRen.Core.Abstractions;
using static CalbeRen.Platform.InputNative;

namespace CalbeRen.Platform;

// Types text into another app through the clipboard and Ctrl+V, and copies its selection with a
// silent Ctrl+C. The user's clipboard is put back afterwards, unless they used their own
// clipboard key in the meantime.
public sealed class TextInjector : ITextInjector
{
    public enum PasteBlockReason { TargetElevated, NotForeground, Blocked }

    const int PasteSettleMs = 400, CopyWaitMs = 600;

    internal static long UserClipboardKeyAt;
    internal static uint UserClipboardKeySequence;
    long _lastClipboardWriteAt;

    // The character before the caret in the focused field, or null when unknown.
    public Func<char?>? ReadPrecedingCharacter { get; set; }

    // Why a paste stayed on the clipboard; raised off the UI thread as well.
    public event Action<PasteBlockReason>? KeystrokeBlocked;

    public RichCopy? LastRichCopy { get; private set; }

    // The user pressed their own copy or cut key: their clipboard is not to be overwritten or restored.
    public static void NoteUserClipboardKey()
    {
        UserClipboardKeyAt = Environment.TickCount64;
        UserClipboardKeySequence = ClipboardData.Sequence;
    }

    static bool UserClipboardKeySince(long tick) => UserClipboardKeyAt >= tick;

    // The last foreground window of another app. A click on the tray makes the taskbar, then
    // DicText's own window, the foreground, so the app the user writes in is followed as the
    // foreground changes. The hook reports to the creating thread, which pumps messages.
    readonly WinEventProc _onForeground;
    IntPtr _lastOtherApp;

    public TextInjector()
    {
        _onForeground = (_, _, hwnd, _, _, _, _) => { if (IsOtherApp(hwnd)) _lastOtherApp = hwnd; };
        SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, IntPtr.Zero, _onForeground, 0, 0, WINEVENT_OUTOFCONTEXT);
        _onForeground(IntPtr.Zero, 0, GetForegroundWindow(), 0, 0, 0, 0);
    }

    static bool IsOtherApp(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return false;
        GetWindowThreadProcessId(hwnd, out uint pid);
        var name = new char[64];
        return pid != (uint)Environment.ProcessId && new string(name, 0, GetClassName(hwnd, name, name.Length))
            is not ("Shell_TrayWnd" or "Shell_SecondaryTrayWnd" or "NotifyIconOverflowWindow");
    }

    // The app the user is writing in: the foreground window when it is another app's, else the last one that was.
    public IntPtr CurrentTarget()
    {
        var foreground = GetForegroundWindow();
        return IsOtherApp(foreground) || _lastOtherApp == IntPtr.Zero ? foreground : _lastOtherApp;
    }

    public async Task<InsertResult> InsertAsync(string text, IntPtr target)
    {
        if (target == IntPtr.Zero) target = CurrentTarget();
        FocusWindow(target);
        var before = ReadPrecedingCharacter is { } read ? await Task.Run(read) : null;
        if (before is { } c && !char.IsWhiteSpace(c) && text.Length > 0 && !char.IsWhiteSpace(text[0]) && !char.IsPunctuation(text[0]))
            text = " " + text;
        return await PasteAsync(text, null, target);
    }

    public Task<InsertResult> InsertRichAsync(string text, string html, IntPtr target) => PasteAsync(text, html, target);

    async Task<InsertResult> PasteAsync(string text, string? html, IntPtr target)
    {
        long started = _lastClipboardWriteAt = Environment.TickCount64;
        if (target == IntPtr.Zero) target = CurrentTarget();
        var saved = ClipboardData.Snapshot();
        if (!ClipboardData.SetText(text, html)) return InsertResult.Failed;
        var blocked = CanType(target);
        if (blocked == null && !SendChord(0x56)) blocked = PasteBlockReason.Blocked;   // Ctrl+V
        if (blocked is { } reason)
        {
            KeystrokeBlocked?.Invoke(reason);
            return InsertResult.ClipboardOnly;
        }
        // The app reads the clipboard when it handles the keystroke, a moment later.
        await Task.Delay(PasteSettleMs);
        if (!UserClipboardKeySince(started)) ClipboardData.Restore(saved);
        return InsertResult.Applied;
    }

    // Brings the target forward; null when keys can reach it, else why not.
    PasteBlockReason? CanType(IntPtr target)
    {
        if (TargetElevated(target)) return PasteBlockReason.TargetElevated;
        FocusWindow(target);
        return GetAncestor(GetForegroundWindow(), 2) == GetAncestor(target, 2) ? null : PasteBlockReason.NotForeground;
    }

    public async Task<string?> CopySelectionAsync(bool preferAll = false)
    {
        long started = Environment.TickCount64;
        var saved = ClipboardData.Snapshot();
        uint sequence = ClipboardData.Sequence;
        if (!SendChord(0x43)) return null;   // Ctrl+C
        while (ClipboardData.Sequence == sequence && Environment.TickCount64 - started < CopyWaitMs)
            await Task.Delay(20);
        if (ClipboardData.Sequence == sequence) return null;   // nothing was selected
        await Task.Delay(30);   // the app may still be adding formats
        var (text, html) = ClipboardData.ReadTextAndHtml();
        LastRichCopy = text != null && html != null ? new RichCopy(text, html) : null;
        if (!UserClipboardKeySince(started)) ClipboardData.Restore(saved);
        // Apps end a copied line or cell with a line break; preferAll keeps the copy as it came.
        return preferAll || text == null ? text : text.TrimEnd('\r', '\n');
    }

    public async Task<bool> SelectAllAsync(IntPtr target)
    {
        if (CanType(target) != null || !SendChord(0x41)) return false;   // Ctrl+A
        await Task.Delay(50);
        return true;
    }

    public async Task CollapseSelectionAsync()
    {
        SendChord(0x27, ctrl: false);   // Right arrow: the caret goes to the end of the selection
        await Task.Delay(30);
    }

    public string? ReadClipboardText() => ClipboardData.ReadText();

    public void CopyToClipboard(string text)
    {
        _lastClipboardWriteAt = Environment.TickCount64;
        ClipboardData.SetText(text);
    }

    // Leaves the clipboard alone when the user has copied something of their own since our
    // last paste began.
    public void CopyToClipboardIfSafe(string text)
    {
        if (!UserClipboardKeySince(_lastClipboardWriteAt)) CopyToClipboard(text);
    }

    public void FocusWindow(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero || GetForegroundWindow() == hwnd) return;
        if (IsIconic(hwnd)) ShowWindow(hwnd, 9 /*SW_RESTORE*/);
        if (SetForegroundWindow(hwnd)) return;
        // Windows lets a thread attached to the foreground thread's input take the foreground.
        uint mine = GetCurrentThreadId(), theirs = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        bool attached = theirs != mine && AttachThreadInput(mine, theirs, true);
        SetForegroundWindow(hwnd);
        if (attached) AttachThreadInput(mine, theirs, false);
    }

    // Windows drops keys sent to an elevated app from one that is not (UIPI) without saying so.
    static bool TargetElevated(IntPtr hwnd)
    {
        if (Elevated(GetCurrentProcess()) == true) return false;
        GetWindowThreadProcessId(hwnd, out var pid);
        var process = OpenProcess(0x1000 /*PROCESS_QUERY_LIMITED_INFORMATION*/, false, pid);
        if (process == IntPtr.Zero) return false;
        try { return Elevated(process) ?? true; }   // an elevated token can't be opened from here
        finally { CloseHandle(process); }
    }

    static bool? Elevated(IntPtr process)
    {
        if (!OpenProcessToken(process, 8 /*TOKEN_QUERY*/, out var token)) return null;
        try { return GetTokenInformation(token, 20 /*TokenElevation*/, out int elevated, 4, out _) ? elevated != 0 : null; }
        finally { CloseHandle(token); }
    }
}
