/*
 * Provides Win32 fallbacks for the earliest startup stage. Install asks the OS not to show its own
 * critical-error, fault and open-file dialogs for the process. ShowFatal shows a native error
 * message box naming the exception type, its message and the crash report path from App.CrashFile.
 * Both methods swallow any failure.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalvidex;

internal static class NativeCrashGuard
{
    private const uint SemFailCriticalErrors = 0x0001;
    private const uint SemNoGpFaultErrorBox = 0x0002;
    private const uint SemNoOpenFileErrorBox = 0x8000;
    private const uint MbIconError = 0x0010;
    private const uint MbSetForeground = 0x00010000;

    [DllImport("kernel32.dll")]
    private static extern uint SetErrorMode(uint uMode);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    public static void Install()
    {
        try
        {
            // The flags are combined so that all three kinds of system dialog are suppressed with
            // one call.
            SetErrorMode(SemFailCriticalErrors | SemNoGpFaultErrorBox | SemNoOpenFileErrorBox);
        }
        catch { }
    }

    // Letzter Ausweg, wenn das Hauptfenster nicht erscheint.
    public static void ShowFatal(System.Exception ex)
    {
        try
        {
            string text = "Galtetro Tweaks 1.3.3 konnte nicht gestartet werden." + Environment.NewLine
                + Environment.NewLine
                + ex.GetType().Name + ": " + ex.Message + Environment.NewLine
                + Environment.NewLine
                + "Bericht: " + App.CrashFile;
            // A zero owner handle lets the box appear even when no Avalonia window exists.
            MessageBoxW(IntPtr.Zero, text, "Galtetro Tweaks – Startfehler",
                MbIconError | MbSetForeground);
        }
        catch { }
    }
}
