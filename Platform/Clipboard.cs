using System.Runtime.InteropServices;
using System.Text;
using static CalbeRen.Platform.InputNative;

namespace CalbeRen.Platform;

// The clipboard through user32: plain text (CF_UNICODETEXT), the registered "HTML Format"
// (CF_HTML, whose fragment is what callers see), and a copy of everything on it to put back.
internal static class ClipboardData
{
    const uint CF_UNICODETEXT = 13;
    static readonly uint HtmlFormat = RegisterClipboardFormat("HTML Format");
    // Formats whose handles are GDI objects or owner-drawn, not memory that can be copied.
    static readonly uint[] NotMemory = [2, 3, 9, 14, 0x80, 0x82, 0x83, 0x8E];

    // Another app may hold the clipboard open for a moment.
    static bool Open()
    {
        for (int i = 0; i < 10; i++)
        {
            if (OpenClipboard(IntPtr.Zero)) return true;
            Thread.Sleep(20);
        }
        return false;
    }

    static T? Use<T>(Func<T> action)
    {
        if (!Open()) return default;
        try { return action(); }
        finally { CloseClipboard(); }
    }

    static byte[]? Read(uint format)
    {
        var handle = GetClipboardData(format);
        var size = handle == IntPtr.Zero ? 0 : (int)GlobalSize(handle);
        var p = size == 0 ? IntPtr.Zero : GlobalLock(handle);
        if (p == IntPtr.Zero) return null;
        try
        {
            var data = new byte[size];
            Marshal.Copy(p, data, 0, size);
            return data;
        }
        finally { GlobalUnlock(handle); }
    }

    static void Write(uint format, byte[] data)
    {
        var mem = GlobalAlloc(2 /*GMEM_MOVEABLE*/, (nuint)data.Length);
        var p = mem == IntPtr.Zero ? IntPtr.Zero : GlobalLock(mem);
        if (p == IntPtr.Zero) return;
        Marshal.Copy(data, 0, p, data.Length);
        GlobalUnlock(mem);
        if (SetClipboardData(format, mem) == IntPtr.Zero) GlobalFree(mem);
    }

    static string? Text(byte[]? data, Encoding encoding)
    {
        if (data == null) return null;
        var s = encoding.GetString(data);
        int end = s.IndexOf('\0');
        return end < 0 ? s : s[..end];
    }

    public static uint Sequence => GetClipboardSequenceNumber();

    public static string? ReadText() => Use(() => Text(Read(CF_UNICODETEXT), Encoding.Unicode));

    // The text and the HTML fragment; Html is null when the clipboard has no HTML.
    public static (string? Text, string? Html) ReadTextAndHtml() => Use(() =>
        (Text(Read(CF_UNICODETEXT), Encoding.Unicode), Fragment(Read(HtmlFormat))));

    public static bool SetText(string text, string? htmlFragment = null) => Use(() =>
    {
        if (!EmptyClipboard()) return false;
        Write(CF_UNICODETEXT, Encoding.Unicode.GetBytes(text + "\0"));
        if (htmlFragment != null) Write(HtmlFormat, Encoding.UTF8.GetBytes(HtmlDocument(htmlFragment) + "\0"));
        return true;
    });

    // Everything on the clipboard that is memory, format by format.
    public static List<(uint Format, byte[] Data)> Snapshot() => Use(() =>
    {
        var formats = new List<(uint, byte[])>();
        for (uint f = EnumClipboardFormats(0); f != 0; f = EnumClipboardFormats(f))
            if (!NotMemory.Contains(f) && f is < 0x300 or > 0x3FF && Read(f) is { } data)
                formats.Add((f, data));
        return formats;
    }) ?? [];

    public static void Restore(List<(uint Format, byte[] Data)> formats) => Use(() =>
    {
        if (!EmptyClipboard()) return false;
        foreach (var (format, data) in formats) Write(format, data);
        return true;
    });

    // CF_HTML: a header of byte offsets (UTF-8) into the document, and the fragment marked inside.
    static string HtmlDocument(string fragment)
    {
        const string Header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        const string Before = "<html><body>\r\n<!--StartFragment-->", After = "<!--EndFragment-->\r\n</body></html>";
        int header = string.Format(Header, 0, 0, 0, 0).Length;
        int start = header + Before.Length, end = start + Encoding.UTF8.GetByteCount(fragment);
        return string.Format(Header, header, end + After.Length, start, end) + Before + fragment + After;
    }

    static string? Fragment(byte[]? cfHtml)
    {
        if (cfHtml == null) return null;
        var header = Encoding.ASCII.GetString(cfHtml, 0, Math.Min(cfHtml.Length, 400));
        int start = Offset(header, "StartFragment:"), end = Offset(header, "EndFragment:");
        return start >= 0 && end >= start && end <= cfHtml.Length ? Encoding.UTF8.GetString(cfHtml, start, end - start) : null;
    }

    static int Offset(string header, string name)
    {
        int i = header.IndexOf(name, StringComparison.Ordinal);
        if (i < 0) return -1;
        i += name.Length;
        int j = i;
        while (j < header.Length && char.IsDigit(header[j])) j++;
        return int.TryParse(header.AsSpan(i, j - i), out var n) ? n : -1;
    }
}

// Whether the user copied something moments ago: their own clipboard key (which
// TextInjector.NoteUserClipboardKey records) within the last ten seconds, and the clipboard
// changed since that key.
public sealed class ClipboardWatcher
{
    public bool TenSecondsSinceCopy => TextInjector.UserClipboardKeyAt != 0
        && Environment.TickCount64 - TextInjector.UserClipboardKeyAt <= 10_000
        && ClipboardData.Sequence != TextInjector.UserClipboardKeySequence;
}
