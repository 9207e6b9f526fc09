using System;
using Avalonia;
using Dalvidex.Core;

namespace Dalvidex;

internal static class Program
{
    // STA + eigener Einstiegspunkt, so daß auch Fehler VOR dem Aufbau der
    // Oberfläche festgehalten werden.
    [STAThread]
    public static int Main(string[] args)
    {
        // Installed first, so system error dialogs are already suppressed while the runtime and UI
        // load.
        NativeCrashGuard.Install();
        try { Log.Write("Start 1.3.3 (" + System.Environment.ProcessPath + ")"); }
        catch { }
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            Log.Write("Ende: Anwendung planmäßig geschlossen");
            return 0;
        }
        catch (Exception ex)
        {
            Log.Write("FATAL Programmstart: " + ex);
            // ReportFatal and ShowFatal catch their own exceptions, so a failing report still
            // leads to the message box and exit code 1.
            App.ReportFatal("Programmstart fehlgeschlagen", ex);
            NativeCrashGuard.ShowFatal(ex);
            // Ohne Fehlercode sähe das Aufrufprogramm ein Schließen wie bei einem
            // regulären Ende – obwohl kein Fenster zustande kam.
            return 1;
        }
    }

    /// <summary>
    /// Win32 is forced to software rendering and a redirection surface. Popups become separate
    /// windows instead of overlays.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new Avalonia.Win32PlatformOptions
            {
                RenderingMode = new[] { Avalonia.Win32RenderingMode.Software },
                CompositionMode = new[] { Avalonia.Win32CompositionMode.RedirectionSurface },
                OverlayPopups = false,
            })
            .LogToTrace();
}
