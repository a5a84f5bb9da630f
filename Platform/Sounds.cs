/*
 * Maps the dictation cues to MessageBeep sound types. Start, stop and error each ask Windows to
 * play a system sound without waiting for it. A failure is logged rather than thrown, so a sound
 * problem never interrupts dictation.
 */
using System.Runtime.InteropServices;
using CalbeRen.Core.Abstractions;

namespace CalbeRen.Platform;

// Short dictation cues from the system's own sounds.
public sealed class Sounds : ISounds
{
    private const uint Default = 0x00, Asterisk = 0x40, Hand = 0x10;

    public void Start() => Beep(Asterisk);
    public void Stop() => Beep(Default);
    public void Error() => Beep(Hand);

    private static void Beep(uint type)
    {
        try { MessageBeep(type); }
        catch (Exception ex) { Diag.Log("sounds: " + ex.Message); }
    }

    [DllImport("user32.dll")]
    private static extern bool MessageBeep(uint uType);
}
