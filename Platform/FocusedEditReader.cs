using static CalbeRen.Platform.InputNative;

namespace CalbeRen.Platform;

// Reads the selection of the focused Win32 edit control (such as a spreadsheet's cell editor or
// formula bar) with EM_GETSEL and WM_GETTEXT, without touching the clipboard.
public static class FocusedEditReader
{
    const uint SMTO_ABORTIFHUNG = 2, TimeoutMs = 200;

    // The selected text, or null; detail says what was read or why nothing was.
    public static string? TryReadSelection(out string? detail)
    {
        var thread = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        var info = new GUITHREADINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<GUITHREADINFO>() };
        if (thread == 0 || !GetGUIThreadInfo(thread, ref info) || info.hwndFocus == IntPtr.Zero)
        {
            detail = "no focused window";
            return null;
        }
        var focus = info.hwndFocus;
        var name = new char[64];
        var cls = new string(name, 0, GetClassName(focus, name, name.Length));
        if (!Send(focus, EM_GETSEL, IntPtr.Zero, null, out var sel))
        {
            detail = cls + ": no answer to EM_GETSEL";
            return null;
        }
        int start = (int)(sel.ToInt64() & 0xFFFF), end = (int)((sel.ToInt64() >> 16) & 0xFFFF);
        if (end <= start)
        {
            detail = $"{cls}: empty selection";
            return null;
        }
        if (!Send(focus, WM_GETTEXTLENGTH, IntPtr.Zero, null, out var length))
        {
            detail = cls + ": no answer to WM_GETTEXTLENGTH";
            return null;
        }
        var buffer = new char[(int)length + 1];
        if (!Send(focus, WM_GETTEXT, buffer.Length, buffer, out var copied) || end > (int)copied)
        {
            detail = $"{cls}: text unreadable (selection {start}-{end}, length {length})";
            return null;
        }
        detail = $"{cls}: selection {start}-{end} of {copied} chars";
        return new string(buffer, start, end - start);
    }

    static bool Send(IntPtr hwnd, uint msg, IntPtr wParam, char[]? buffer, out IntPtr result) =>
        SendMessageTimeout(hwnd, msg, wParam, buffer, SMTO_ABORTIFHUNG, TimeoutMs, out result) != IntPtr.Zero;
}
